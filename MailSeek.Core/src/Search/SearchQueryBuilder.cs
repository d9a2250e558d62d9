using System.Text;
using System.Text.RegularExpressions;
using Lucene.Net.Analysis;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using MailSeek.Core.Indexing;
using MailSeek.Core.Models;

namespace MailSeek.Core.Search;

/// <summary>One store's identity + indexed message count.</summary>
public sealed record StoreSummary(string Key, string Name, int Count);

/// <summary>The built query tree, its sort, and the query the highlighter should use.</summary>
public sealed record BuiltQuery(Query Query, Sort? Sort, Query? HighlightQuery);

/// <summary>
/// Translates the search mini-language (field tokens plus free text) into a Lucene query tree.
/// </summary>
public static class SearchQueryBuilder
{
    // something:value or something:"quoted value". The token must start after whitespace (or at the start)
    // and the field name itself is letters-only.
    private static readonly Regex FieldRx = new(@"(?<!\S)(?<field>[a-zA-Z]+):(?:""(?<q>[^""]*)""|(?<v>\S+))",
        RegexOptions.Compiled);

    /// <summary>A single plain token — safe to hand a <c>*</c> without quoting.</summary>
    private static readonly Regex PlainWordRx = new(@"^[\p{L}\p{N}@._'\-+]+$", RegexOptions.Compiled);

    /// <summary>Folder words that mark mail the user sent or is about to send.</summary>
    private static readonly string[] SentFolderWords = ["sent", "drafts", "outbox"];

    /// <summary>Fields whose values count as content words for highlighting.</summary>
    private static readonly HashSet<string> ContentFields = new(StringComparer.OrdinalIgnoreCase)
        { "subject", "title", "re", "body", "content", "text", "att", "attachment", "attachments", "file",
          "filename", "attname", "attbody", "inside", "filetext", "attachmenttext" };

    private static readonly HashSet<string> Operators = new(StringComparer.Ordinal) { "AND", "OR", "NOT" };

    /// <summary>Words too unselective to bother highlighting.</summary>
    private static readonly HashSet<string> NoHighlight = new(StringComparer.Ordinal)
        { "a", "an", "the", "of", "to", "in", "on", "at", "for", "and", "or", "is", "are", "was", "be", "by", "it",
          "as", "we", "i", "you", "he", "she", "they", "this", "that", "with", "from", "re", "fw", "fwd" };

    /// <summary>
    /// Build from a request, using the caller's analyzer so query-time tokenisation matches the index.
    /// </summary>
    public static BuiltQuery Build(SearchRequest req, Analyzer analyzer)
    {
        // Local time is the reference point that relative date words are resolved against.
        var now = DateTime.Now;
        var free = req.Query ?? "";

        // Inline tokens override the explicit request values.
        var from = req.From;
        var to = req.To;
        var hasAtt = req.HasAttachments;

        // An unrecognised kind is kept as given instead of being dropped.
        var kind = req.Kind is null ? null : MessageKinds.Normalize(req.Kind) ?? req.Kind;
        var folder = req.Folder;

        var direction = req.Direction;

        var must = new BooleanQuery();
        var leftover = new StringBuilder();   // what's left of the query once tokens are pulled out
        int pos = 0;

        foreach (Match m in FieldRx.Matches(free))
        {
            var field = m.Groups["field"].Value.ToLowerInvariant();
            var value = m.Groups["q"].Success ? m.Groups["q"].Value : m.Groups["v"].Value;
            var quoted = m.Groups["q"].Success;
            bool consume = true;

            switch (field)
            {
                case "from" or "sender" or "by":
                    AddIf(must, PeopleQuery(analyzer, value, quoted, "from_name", "from_addr"));
                    break;
                case "to" or "recipient":
                    AddIf(must, PeopleQuery(analyzer, value, quoted, "to_name", "to_addr"));
                    break;
                case "cc":
                    AddIf(must, PeopleQuery(analyzer, value, quoted, "cc_name", "cc_addr"));
                    break;
                case "bcc":
                    AddIf(must, PeopleQuery(analyzer, value, quoted, "bcc_name", "bcc_addr"));
                    break;
                case "with" or "addr" or "people" or "person" or "who" or "email" or "address":
                    AddIf(must, PeopleQuery(analyzer, value, quoted, "people", "addr"));
                    break;
                case "re" or "title" or "subject":
                    AddIf(must, TextQuery(analyzer, value, quoted, "subject"));
                    break;
                case "body" or "text" or "content":
                    AddIf(must, TextQuery(analyzer, value, quoted, "body"));
                    break;
                case "path" or "folder" or "in":
                    AddIf(must, TextQuery(analyzer, value, quoted, "folder"));
                    break;
                case "pst" or "store" or "account" or "mailbox":
                    AddIf(must, TextQuery(analyzer, value, quoted, "store_t"));
                    break;
                case "file" or "att" or "attachment" or "attachments":
                    // Deliberately an OR across both attachment fields: the file's name or something it says.
                    AddIf(must, Either(
                        TextQuery(analyzer, value, quoted, "att"),
                        TextQuery(analyzer, value, quoted, "attbody")));
                    break;
                case "attname" or "filename":
                    AddIf(must, TextQuery(analyzer, value, quoted, "att"));
                    break;
                case "inside" or "attbody" or "filetext" or "attachmenttext":
                    AddIf(must, TextQuery(analyzer, value, quoted, "attbody"));
                    break;
                case "conv" or "thread" or "conversation":
                    // Exact match on a non-tokenised value; an empty value adds nothing.
                    if (value.Trim().Length > 0)
                        must.Add(new TermQuery(new Term("thread", value.Trim())), Occur.MUST);
                    break;
                case "has":
                    switch (value.ToLowerInvariant())
                    {
                        case "attachment" or "attachments" or "att" or "file" or "files":
                            hasAtt = true;
                            break;
                        case "none" or "noattachment" or "noattachments":
                            hasAtt = false;
                            break;
                        default:
                            // The token stays in the free text, where its colon is escaped later.
                            consume = false;   // not a recognised value, leave it as plain text
                            break;
                    }
                    break;
                case "direction" or "dir":
                    // A value that is not a direction word leaves the direction as it was and the
                    // token in the free text.
                    if (TryParseDirection(value, out var parsed)) direction = parsed;
                    else consume = false;
                    break;
                case "type" or "kind" or "is":
                    // A direction word sets the direction; anything else is tried as a data kind.
                    if (TryParseDirection(value, out var directed))
                    {
                        direction = directed;
                        // This break leaves the switch, which skips the kind mapping below.
                        break;
                    }
                    var mapped = MessageKinds.Normalize(value);
                    if (mapped is not null) kind = mapped;
                    else consume = false;
                    break;
                case "since" or "after" or "newer":
                    if (DateParsing.TryParsePoint(value, now, false, out var s)) from = s;
                    else consume = false;
                    break;
                case "before" or "until" or "older":
                    if (DateParsing.TryParsePoint(value, now, true, out var b)) to = b;
                    else consume = false;
                    break;
                case "when" or "date" or "sent" or "on" or "received":
                    if (DateParsing.TryParseRange(value, now, out var rs, out var re)) { from = rs; to = re; }
                    else consume = false;
                    break;
                default:
                    consume = false;
                    break;
            }

            // Everything NOT consumed stays as free text, in order.
            if (consume)
            {
                // Text between the previous token and this one is kept, and the token itself is
                // dropped from the free text.
                leftover.Append(free, pos, m.Index - pos);
                pos = m.Index + m.Length;
            }
        }
        // Appends the tail after the last consumed token; with no matches this is the whole query.
        leftover.Append(free, pos, free.Length - pos);

        var remainder = leftover.ToString().Trim();
        if (remainder.Length > 0)
            AddIf(must, FreeTextQuery(analyzer, remainder));

        var final = new BooleanQuery();
        if (must.Clauses.Count > 0)
            final.Add(must, Occur.MUST);

        if (from.HasValue || to.HasValue)
        {
            // Parsed dates are read as local wall-clock time before conversion, so the stored UTC
            // ticks line up with what the user typed. A missing bound opens that side to the full
            // Int64 range.
            long lo = from is { } f ? SearchIndex.ToUtcTicks(DateTime.SpecifyKind(f, DateTimeKind.Local)) : long.MinValue;
            // The upper bound is exclusive: one tick is taken off so the inclusive range stops
            // just before it. A "to" of midnight on a day therefore keeps everything up to
            // 23:59:59.9999999 of the day before.
            long hi = to is { } t ? SearchIndex.ToUtcTicks(DateTime.SpecifyKind(t, DateTimeKind.Local)) - 1 : long.MaxValue;
            final.Add(NumericRangeQuery.NewInt64Range("date", lo, hi, true, true), Occur.MUST);
        }

        if (hasAtt is { } av)
            final.Add(new TermQuery(new Term("hasatt", av ? "1" : "0")), Occur.MUST);

        if (!string.IsNullOrEmpty(kind))
            final.Add(new TermQuery(new Term("kind", kind)), Occur.MUST);

        // An explicit kinds list is a union of kind terms, ANDed with the query like any other filter.
        // Empty or complete list = no kind constraint.
        var wantedKinds = new HashSet<string>(
            req.Kinds.Select(k => MessageKinds.Normalize(k) ?? k).Where(k => !string.IsNullOrEmpty(k)),
            StringComparer.Ordinal);
        // "Complete" is judged by count alone: a list naming as many distinct kinds as
        // MessageKinds.All adds no filter.
        if (wantedKinds.Count > 0 && wantedKinds.Count < MessageKinds.All.Length)
        {
            var anyKind = new BooleanQuery();
            foreach (var k in wantedKinds) anyKind.Add(new TermQuery(new Term("kind", k)), Occur.SHOULD);
            final.Add(anyKind, Occur.MUST);
        }

        // A set of stores is a UNION: a message qualifies when its store is any one of them,
        // ANDed with the query. A single store stays a plain MUST clause.
        var wanted = new HashSet<string>(req.StoreKeys.Where(k => !string.IsNullOrEmpty(k)), StringComparer.Ordinal);
        // The single StoreKey is merged into the set, so a duplicate of a listed key counts once.
        if (!string.IsNullOrEmpty(req.StoreKey)) wanted.Add(req.StoreKey);
        // A single store stays a plain term; two or more become a SHOULD group, and wrapping that
        // group in MUST means at least one store must match.
        if (wanted.Count == 1)
            final.Add(new TermQuery(new Term("store", wanted.First())), Occur.MUST);
        else if (wanted.Count > 1)
        {
            var anyStore = new BooleanQuery();
            foreach (var k in wanted) anyStore.Add(new TermQuery(new Term("store", k)), Occur.SHOULD);
            final.Add(anyStore, Occur.MUST);
        }

        // Exact match on the folder ID.
        if (!string.IsNullOrEmpty(folder))
            final.Add(new TermQuery(new Term("folder_s", folder)), Occur.MUST);

        // Sent = in a sent-like folder or from one of the user's own addresses; received = mail that is neither.
        if (direction != MailDirection.Both)
        {
            var sent = SentQuery(analyzer, req.OwnAddresses);
            if (direction == MailDirection.Sent)
                final.Add(sent, Occur.MUST);
            else
            {
                // Received is the complement of the sent query, further limited to kind "mail" so
                // that other kinds never count as received.
                final.Add(sent, Occur.MUST_NOT);
                final.Add(new TermQuery(new Term("kind", "mail")), Occur.MUST);
            }
        }

        // A BooleanQuery with no clauses matches nothing, so a search with no text and no filters
        // becomes match-all instead.
        var q = final.Clauses.Count != 0 ? (Query)final : new MatchAllDocsQuery();

        // Only typed clauses count as text: filters set purely by the request never switch the
        // sort to relevance.
        var hasText = must.Clauses.Count > 0;
        // Relevance ordering only makes sense when there are typed clauses to score. Otherwise
        // results sort by date, newest first unless Oldest is asked for, since the reverse flag is
        // true for every mode except Oldest.
        var sort = req.Sort == SortMode.Relevance && hasText
            ? null
            : new Sort(new SortField("date_dv", SortFieldType.INT64, req.Sort != SortMode.Oldest));

        // Only the typed clauses are highlighted; a filter-only search has nothing to highlight.
        return new BuiltQuery(q, sort, hasText ? must : null);
    }

    private static void AddIf(BooleanQuery bq, Query? q)
    {
        if (q is not null)
            bq.Add(q, Occur.MUST);
    }

    private static Query? Either(Query? a, Query? b)
    {
        if (a is null) return b;
        if (b is null) return a;
        // SHOULD under an outer MUST gives the union.
        var bq = new BooleanQuery();
        bq.Add(a, Occur.SHOULD);
        bq.Add(b, Occur.SHOULD);
        return bq;
    }

    private static bool TryParseDirection(string value, out MailDirection direction)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "sent" or "outgoing" or "out" or "from-me" or "fromme":
                direction = MailDirection.Sent;
                return true;
            case "tome" or "received" or "incoming" or "inbound" or "in" or "to-me":
                direction = MailDirection.Received;
                return true;
            case "both" or "all" or "any":
                direction = MailDirection.Both;
                return true;
            default:
                direction = MailDirection.Both;
                return false;
        }
    }

    /// <summary>
    /// Matches mail in a sent-like folder or sent from one of the user's own addresses.
    /// </summary>
    private static Query SentQuery(Analyzer analyzer, IReadOnlyCollection<string> ownAddresses)
    {
        var any = new BooleanQuery();
        foreach (var w in SentFolderWords) any.Add(new TermQuery(new Term("folder", w)), Occur.SHOULD);

        foreach (var addr in ownAddresses)
        {
            var toks = MailAnalyzer.Tokenize(analyzer, "from_addr", addr);
            // Only an address that tokenises to exactly one term becomes a clause; an address
            // split into several tokens adds nothing here.
            if (toks.Count == 1) any.Add(new TermQuery(new Term("from_addr", toks[0])), Occur.SHOULD);
        }

        return any;
    }

    /// <summary>Highlight terms from the FULL query string: free text plus values under content fields
    /// (the words the user typed are what gets bolded, not the field name). Tokenised the same way the body is
    /// indexed.</summary>
    public static IReadOnlyList<string> HighlightTerms(string query, Analyzer analyzer)
    {
        // Blank input yields an empty list instead of running the analyzer.
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<string>();

        // Plain free text and values under a content field count; values under other fields are skipped.
        var searchable = new StringBuilder();
        int cursor = 0;
        foreach (Match m in FieldRx.Matches(query))
        {
            searchable.Append(query, cursor, m.Index - cursor);
            var field = m.Groups["field"].Value;
            var value = m.Groups["q"].Success ? m.Groups["q"].Value : m.Groups["v"].Value;
            // Values under content fields are padded with spaces so they never join the
            // neighbouring text. Values under other fields are dropped.
            if (ContentFields.Contains(field)) searchable.Append(' ').Append(value).Append(' ');
            cursor = m.Index + m.Length;
        }
        searchable.Append(query, cursor, query.Length - cursor);

        // Query syntax characters are blanked so they never reach the analyzer as part of a word.
        var text = searchable.ToString()
            .Replace('"', ' ').Replace('(', ' ').Replace(')', ' ')
            .Replace('*', ' ').Replace('?', ' ').Replace('~', ' ');

        var terms = new List<string>();
        foreach (var raw in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Leading require, exclude and not marks are stripped so "-budget" still highlights
            // "budget". Operators are compared case-sensitively, so a lowercase "and" is treated
            // as a word.
            var w = raw.TrimStart('+', '-', '!');
            if (w.Length == 0 || Operators.Contains(w)) continue;
            foreach (var tok in MailAnalyzer.Tokenize(analyzer, "body", w))
            {
                // Tokens under three characters and common filler words are skipped as too
                // unselective to bold.
                if (tok.Length < 3 || NoHighlight.Contains(tok)) continue;
                if (terms.Exists(t => string.Equals(t, tok, StringComparison.Ordinal))) continue;
                terms.Add(tok);
            }
            // The cap is checked only after a whole word is processed, so one word producing
            // several tokens can push the list past 24.
            if (terms.Count >= 24) break;
        }
        return terms;
    }

    /// <summary>
    /// A people field is an OR across the name field and the address field.
    /// </summary>
    private static Query? PeopleQuery(Analyzer analyzer, string value, bool quoted, string nameField, string addrField)
    {
        var nameQ = TextQuery(analyzer, value, quoted, nameField);
        var addrQ = TextQuery(analyzer, value, quoted, addrField);
        // Null only when the value produced no tokens for either field, so the token is consumed
        // but adds no clause.
        if (nameQ is null && addrQ is null) return null;

        var either = new BooleanQuery();
        if (nameQ is not null) either.Add(nameQ, Occur.SHOULD);
        if (addrQ is not null) either.Add(addrQ, Occur.SHOULD);
        return either;
    }

    private static Query? TextQuery(Analyzer analyzer, string value, bool quoted, string field)
    {
        var toks = MailAnalyzer.Tokenize(analyzer, field, value);
        if (toks.Count == 0) return null;

        // Only a quoted multi-token value becomes a phrase. A quoted single word falls through and
        // is still prefix-matched.
        if (quoted && toks.Count > 1)
        {
            var pq = new PhraseQuery();
            foreach (var t in toks) pq.Add(new Term(field, t));
            return pq;
        }
        // A single token is prefix-matched, so "subject:rep" finds "report".
        if (toks.Count == 1) return Prefixable(field, toks[0]);

        var bq = new BooleanQuery();
        // Every token except the last must match exactly, and the last is treated as a prefix
        // still being typed. "to:john sm" becomes john AND sm*.
        for (int i = 0; i < toks.Count; i++)
            bq.Add(i == toks.Count - 1 ? Prefixable(field, toks[i]) : new TermQuery(new Term(field, toks[i])), Occur.MUST);
        return bq;
    }

    private static Query Prefixable(string field, string token)
    {
        // 'emai*' should find 'email'; a one-letter prefix explodes, so treat it as the exact term.
        if (token.EndsWith('*')) token = token.TrimEnd('*');
        // A value that was only asterisks imposes no restriction on the field.
        if (token.Length == 0) return new MatchAllDocsQuery();
        // A single-character prefix would expand to too many terms, so it is matched as the exact
        // term.
        return token.Length < 2 ? new TermQuery(new Term(field, token)) : new PrefixQuery(new Term(field, token));
    }

    /// <summary>
    /// Free text goes through the stock classic parser over the free-text fields with their boosts.
    /// </summary>
    private static Query? FreeTextQuery(Analyzer analyzer, string free)
    {
        var fields = IndexFields.FreeTextBoosts.Keys.ToArray();
        var parser = new MultiFieldQueryParser(LuceneConst.Version, fields, analyzer,
            IndexFields.FreeTextBoosts.ToDictionary(k => k.Key, v => v.Value))
        {
            DefaultOperator = Operator.AND,     // all terms must match
            AllowLeadingWildcard = false,
            LowercaseExpandedTerms = true,
        };

        // Colons are escaped so leftover "word:" text is not read as a field.
        var q = free.Replace(":", "\\:");
        q = AutoPrefixLastWord(q);
        try
        {
            var parsed = parser.Parse(q);
            // Exclusions alone match nothing in Lucene, so "-term" is taken from everything instead.
            if (parsed is BooleanQuery only && only.Clauses.All(c => c.Occur == Occur.MUST_NOT))
                only.Add(new MatchAllDocsQuery(), Occur.MUST);
            return parsed;
        }
        catch (ParseException)
        {
            // Odd punctuation - fall back to a fully escaped version rather than erroring.
            try { return parser.Parse(AutoPrefixLastWord(QueryParserBase.Escape(free))); }
            catch (ParseException) { return null; }
        }
    }

    /// <summary>
    /// The last word is likely still being typed, so let it match as a prefix unless it is already a wildcard,
    /// inside an open phrase, an operator or not a plain word.
    /// </summary>
    private static string AutoPrefixLastWord(string q)
    {
        // An empty query is returned unchanged.
        if (q.Length == 0) return q;
        var last = q[^1];
        // Trailing whitespace means the last word is finished, and an existing wildcard, fuzzy
        // mark, closing quote or paren must not get another "*".
        if (char.IsWhiteSpace(last) || last is '*' or '?' or '~' or '"' or ')') return q;
        // An odd number of quotes means a phrase is still open.
        if (q.Count(c => c == '"') % 2 == 1) return q;

        // Only spaces and tabs separate words here, so "(foo" counts as one word and then fails
        // the plain-word check.
        var split = q.LastIndexOfAny([' ', '\t']);
        var word = split < 0 ? q : q[(split + 1)..];
        // The length check runs before any leading sign is stripped, so "-a" passes it and is then
        // checked as "a".
        if (word.Length < 2) return q;
        if (word.StartsWith('-') || word.StartsWith('+') || word.StartsWith('!')) word = word[1..];
        if (word is "AND" or "OR" or "NOT") return q;
        // Anything with characters outside the plain-word set is left alone, since appending "*"
        // could produce unparseable syntax.
        if (!PlainWordRx.IsMatch(word)) return q;
        return q + "*";
    }
}
