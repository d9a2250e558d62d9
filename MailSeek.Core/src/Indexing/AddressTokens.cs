using System.Text;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Analysis.Util;
using MailSeek.Core.Models;

namespace MailSeek.Core.Indexing;

/// <summary>
/// Turns an address into the tokens it should be found by. An address with an @ gives the whole
/// address, the local part and the domain, then the pieces of the local part split at . _ - + and
/// apostrophe, and each label of the domain. Anything else gives the whole text and its pieces split
/// at . _ - + / = space, comma, semicolon and apostrophe. Everything is lower-cased.
/// </summary>
public static class AddressTokens
{
	static readonly char[] LocalSeparators = { '.', '_', '-', '+', '\'' };
	static readonly char[] LooseSeparators = { '.', '_', '-', '+', '/', '=', ' ', ',', ';', '\'' };

	/// <summary>One address (possibly with a display name around it) as the tokens it should be found by.</summary>
	public static string Expand(string? address)
	{
		if (string.IsNullOrWhiteSpace(address)) return "";
		var whole = address.Trim().Trim('<', '>', '"', '\'').ToLowerInvariant();
		if (whole.Length == 0) return "";

		var sb = new StringBuilder(whole.Length * 3);
		sb.Append(whole);

		var at = whole.IndexOf('@');
		// An @ at the very start or end gives no local part or domain, so such text is split the
		// loose way instead.
		if (at > 0 && at < whole.Length - 1)
		{
			var local = whole[..at];
			var domain = whole[(at + 1)..];
			sb.Append(' ').Append(local).Append(' ').Append(domain);
			foreach (var part in local.Split(LocalSeparators, StringSplitOptions.RemoveEmptyEntries))
				if (part != local) sb.Append(' ').Append(part);
			foreach (var part in domain.Split('.', StringSplitOptions.RemoveEmptyEntries))
				if (part != domain) sb.Append(' ').Append(part);
		}
		else
		{
			// Without a usable @, the text may be a display name or a legacy address, so more
			// separators apply.
			foreach (var part in whole.Split(LooseSeparators, StringSplitOptions.RemoveEmptyEntries))
				if (part != whole) sb.Append(' ').Append(part);
		}
		return sb.ToString();
	}

	public static string Expand(IEnumerable<Party> parties)
	{
		var sb = new StringBuilder();
		foreach (var party in parties)
		{
			var expanded = Expand(party.Address);
			// Empty results are skipped so no double spaces or leading separator appear.
			if (expanded.Length == 0) continue;
			if (sb.Length > 0) sb.Append(' ');
			sb.Append(expanded);
		}
		return sb.ToString();
	}

	/// <summary>Display names only, one per line.</summary>
	public static string Names(IEnumerable<Party> parties)
	{
		var sb = new StringBuilder();
		foreach (var party in parties)
		{
			if (string.IsNullOrWhiteSpace(party.Name)) continue;
			if (sb.Length > 0) sb.Append('\n');
			sb.Append(party.Name);
		}
		return sb.ToString();
	}

	public static string Display(IEnumerable<Party> parties)
		=> string.Join("; ", parties.Select(p => p.ToString()).Where(s => s.Length > 0));
}

/// <summary>
/// Whitespace tokenisation, lower-cased, for the address fields whose tokens <see cref="AddressTokens"/> has already produced.
/// </summary>
public sealed class AddressAnalyzer : Analyzer
{
	protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
	{
		var source = new WhitespaceTokenizer(LuceneConst.Version, reader);
		TokenStream stream = new LowerCaseFilter(LuceneConst.Version, source);
		return new TokenStreamComponents(source, stream);
	}
}

public static class MailAnalyzer
{
	/// <summary>Everything except the address fields is analysed like ordinary mail text, without stop words.</summary>
	public static Analyzer Create()
	{
		// An empty stop set keeps words such as "the" or "to" searchable.
		var standard = new StandardAnalyzer(LuceneConst.Version, CharArraySet.Empty);
		var address = new AddressAnalyzer();

		var perField = new Dictionary<string, Analyzer>();
		// Only the fields listed in IndexFields.AddressFields use the address analyzer; every
		// other field gets the standard one.
		foreach (var field in IndexFields.AddressFields) perField[field] = address;

		return new PerFieldAnalyzerWrapper(standard, perField);
	}

	/// <summary>The tokens a field would give the given text — for anyone asking "why did this not match?".</summary>
	public static List<string> Tokenize(Analyzer analyzer, string field, string text)
	{
		var tokens = new List<string>();
		if (string.IsNullOrWhiteSpace(text)) return tokens;

		using var stream = analyzer.GetTokenStream(field, text);
		var term = stream.AddAttribute<ICharTermAttribute>();
		// Reset before reading and End after follow the Lucene token stream contract; skipping
		// them throws or leaves the stream unusable.
		stream.Reset();
		while (stream.IncrementToken()) tokens.Add(term.ToString());
		stream.End();
		return tokens;
	}
}
