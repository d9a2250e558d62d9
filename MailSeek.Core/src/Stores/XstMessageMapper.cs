using System.Text;
using MailSeek.Core.Indexing;
using MailSeek.Core.Models;
using MailSeek.Core.Text;
using XstReader;

namespace MailSeek.Core.Stores;

/// <summary>
/// XstReader message → MailDocument. Kept separate from scanning so it can be
/// tested on its own. Property reads are wrapped in try/catch: a single
/// message with an unusual tag set must not abort the crawl.
/// </summary>
public static class XstMessageMapper
{
	/// <summary>PidTagLtpRowVer, read through the raw tag overload.</summary>
	private const ushort PidTagLtpRowVer = 0x67F3;

	/// <summary>PR_CONVERSATION_ID — a GUID shared by all messages in a conversation.</summary>
	private const ushort PidTagConversationId = 0x3013;

	/// <summary>
	/// The store's row version for this message: PidTagLastModificationTime
	/// (as UTC ticks) when loaded, else the raw PidTagLtpRowVer value.
	/// 0 when the store carries neither.
	/// </summary>
	public static long RowVersion(XstMessage msg)
	{
		var props = msg.Properties;
		if (props.TryGetLoaded(ElementProperties.PropertyCanonicalName.PidTagLastModificationTime, out var lastModified))
		{
			try
			{
				if (lastModified.Value is DateTime dt)
					return SearchIndex.ToUtcTicks(AsUtc(dt));
			}
			catch { }
		}
		// PidTagLtpRowVer (0x67F3): passed through as-is; ordering matters more
		// than units for this consumer.
		if (props.TryGetLoaded(PidTagLtpRowVer, out var rowVersion))
		{
			try
			{
				// uint widens to long without sign loss, while a negative int stays negative.
				if (rowVersion.Value is int i) return i;
				if (rowVersion.Value is uint u) return u;
			}
			catch { }
		}
		// 0 is the shared "unknown" value that EffectiveVersion tests for.
		return 0;
	}

	/// <summary>
	/// The version the crawl uses: the row version, else the message's
	/// LastModificationTime, else its creation time. 0 means unknown.
	/// </summary>
	public static long EffectiveVersion(XstMessage msg)
	{
		var v = RowVersion(msg);
		if (v != 0) return v;
		// IO errors are rethrown so a failing file aborts instead of silently versioning every
		// message as 0.
		try { v = SearchIndex.ToUtcTicks(AsUtc(msg.LastModificationTime)); }
		catch (IOException) { throw; }
		catch { /* transient per-message read issue → treat as unknown (0) */ }
		// Creation time is read only when both the row version and the modification time gave 0.
		if (v == 0)
			try { v = SearchIndex.ToUtcTicks(AsUtc(Dt(msg.Properties, ElementProperties.PropertyCanonicalName.PidTagCreationTime))); }
			catch (IOException) { throw; }
			catch { }
		return v;
	}

	public static MailDocument Map(XstMessage msg, string storeKey, string storeName,
		string folderPath, Text.AttachmentIndexOptions? attachments = null)
	{
		var props = msg.Properties;
		var nid = msg.NidValue;
		// Reading Items forces the property set to load, so the lookups below see every tag. IO
		// errors still propagate so a broken file stops the crawl instead of yielding empty
		// documents.
		try { _ = props.Items; }
		catch (IOException) { throw; }
		catch { /* fall back to whatever's loaded */ }

		var subject = Sanitize(msg.Subject);
		var messageClass = Str(props, ElementProperties.PropertyCanonicalName.PidTagMessageClass) ?? "";
		var entryMod = AsUtc(msg.LastModificationTime);
		var date = AsUtc(msg.Date)
			?? AsUtc(Dt(props, ElementProperties.PropertyCanonicalName.PidTagCreationTime))
			?? entryMod;

		var fromName = Str(props, ElementProperties.PropertyCanonicalName.PidTagSentRepresentingName)
			?? Str(props, ElementProperties.PropertyCanonicalName.PidTagSenderName) ?? "";
		var fromAddr = FirstSmtp(
			Str(props, ElementProperties.PropertyCanonicalName.PidTagSentRepresentingSmtpAddress),
			Str(props, ElementProperties.PropertyCanonicalName.PidTagSenderSmtpAddress),
			Str(props, ElementProperties.PropertyCanonicalName.PidTagSentRepresentingEmailAddress),
			Str(props, ElementProperties.PropertyCanonicalName.PidTagSenderEmailAddress));
		// No candidate looked like SMTP (for example, an Exchange-style address only), so keep the
		// raw address string rather than leaving the sender blank.
		if (fromAddr.Length == 0)
			fromAddr = Str(props, ElementProperties.PropertyCanonicalName.PidTagSentRepresentingEmailAddress)
				?? Str(props, ElementProperties.PropertyCanonicalName.PidTagSenderEmailAddress) ?? "";

		var to = new List<Party>();
		var cc = new List<Party>();
		var bcc = new List<Party>();
		try
		{
			foreach (var rcpt in msg.Recipients.Items)
			{
				// Rows synthesised from message properties repeat the real recipient rows, so they
				// are skipped to avoid counting each party twice.
				if (rcpt.IsGeneratedFromMessageProperties) continue; // props duplicate the recip rows
				var party = new Party(Sanitize(rcpt.DisplayName), Sanitize(rcpt.Address));
				// A row with neither name nor address adds nothing searchable.
				if (party.Name.Length == 0 && party.Address.Length == 0) continue;
				switch (rcpt.RecipientType)
				{
					case ElementProperties.RecipientType.To: to.Add(party); break;
					case ElementProperties.RecipientType.Cc: cc.Add(party); break;
					case ElementProperties.RecipientType.Bcc: bcc.Add(party); break;
				}
			}
		}
		catch (IOException) { throw; }
		catch { /* recipient table unreadable → fall through to simple props */ }
		// No readable recipient rows for a list: fall back to its display string.
		if (to.Count == 0) to.AddRange(SplitDisplayNames(msg.To));
		// Each list falls back on its own, so real To rows never suppress a Cc built from the
		// display string.
		if (cc.Count == 0) cc.AddRange(SplitDisplayNames(msg.Cc));
		if (bcc.Count == 0) bcc.AddRange(SplitDisplayNames(msg.Bcc));

		var body = ExtractBody(msg, props);

		var hasAttachments = false;
		try { hasAttachments = msg.HasAttachments; } catch { }
		List<string> attachmentNames = new();
		StringBuilder attachText = new();
		var attachDecodeFailed = false;
		if (hasAttachments)
		{
			try
			{
				foreach (var att in msg.Attachments)
				{
					if (att.Hide) continue; // hidden (inline) parts
					var name = Sanitize(att.FileNameForSaving ?? att.DisplayName ?? att.Description);
					if (name.Length == 0) continue;
					attachmentNames.Add(name);
					// Opt-in content extraction, bounded per message.
					if (attachments is not null && attachments.Enabled
						&& attachText.Length < attachments.MaxCharsPerMessage)
						AppendAttachmentText(att, name, attachments, attachText);
				}
			}
			catch (IOException) { throw; }
			catch
			{
				// The enumeration failed partway, so any names already collected are kept and the
				// flag keeps HasAttachments true even when none were collected.
				attachDecodeFailed = true;
			}
		}

		// A message that claims attachments whose table won't enumerate still
		// counts as having attachments.
		var effectiveHasAttachments = attachmentNames.Count > 0 || (hasAttachments && attachDecodeFailed);

		var kind = MessageKinds.FromMessageClass(messageClass);
		// Threads: the conversation id when present; else subject (mail only).
		var threadKey = ThreadKey.For(
			Bytes(props, ElementProperties.PropertyCanonicalName.PidTagConversationId),
			Bytes(props, ElementProperties.PropertyCanonicalName.PidTagConversationIndex),
			kind == "mail" ? subject : null);
		// PR_ENTRYID hex — the cross-store duplicate key.
		var entryId = TextUtil.Hex(Bytes(props, ElementProperties.PropertyCanonicalName.PidTagEntryId));

		var size = 0;
		try
		{
			// Size stays 0 when the tag is missing or not an int.
			if (props[ElementProperties.PropertyCanonicalName.PidTagMessageSize]?.Value is int i) size = i;
		}
		catch { }
		var isRead = true;
		try { isRead = msg.IsRead; } catch { }

		var internetMessageId = Sanitize(msg.InternetMessageId);

		return new MailDocument
		{
			Id = MailDocumentIds.ForNid(storeKey, nid),
			StoreKey = storeKey,
			StoreName = storeName,
			Nid = nid,
			Version = EffectiveVersion(msg),
			EntryId = string.IsNullOrEmpty(entryId) ? null : entryId,
			InternetMessageId = internetMessageId.Length > 0 ? internetMessageId : null,
			Kind = kind,
			MessageClass = messageClass,
			ThreadKey = threadKey,
			AttachmentText = attachText.ToString(),
			Subject = subject,
			FromName = fromName,
			FromAddress = fromAddr,
			To = to,
			Cc = cc,
			Bcc = bcc,
			Date = date,
			Modified = entryMod,
			FolderPath = folderPath,
			Body = body,
			HasAttachments = effectiveHasAttachments,
			AttachmentNames = attachmentNames,
			Size = size,
			IsRead = isRead,
		};
	}

	/// <summary>
	/// Plain-text body conversion (HTML strip / RTF strip / plain passthrough);
	/// the same ExtractBody the crawl's Map() uses.
	/// </summary>
	public static string BodyText(XstMessage msg) => ExtractBody(msg, msg.Properties);

	/// <summary>
	/// Decode a file attachment and append its text, bounded by the options and
	/// by the caller's remaining message budget. Any decode failure other than
	/// IO is swallowed: a bad attachment never blanks the message.
	/// </summary>
	private static void AppendAttachmentText(XstAttachment a, string name,
		Text.AttachmentIndexOptions options, StringBuilder into)
	{
		try
		{
			if (!a.IsFile) return;              // embedded messages carry no file bytes
			if (!options.Accepts(name, a.Size)) return;
			using var ms = new MemoryStream();
			a.SaveToStream(ms);
			var text = Text.AttachmentText.Extract(name, ms.ToArray(),
				Math.Max(1000, options.MaxCharsPerMessage - into.Length));
			if (text.Length == 0) return;
			// A newline separates entries, and the name is written before the text so a search on
			// the file name also hits its content.
			if (into.Length > 0) into.Append('\n');
			into.Append(name).Append('\n').Append(text);
		}
		catch (IOException) { throw; }
		catch { /* one bad attachment must not blank the message's text */ }
	}

	/// <summary>
	/// Body extraction in order: (1) plain PidTagBody, (2) PidTagHtml as bytes
	/// (decoded with the message encoding) or as a string, (3) the message body
	/// converted by its format. Empty when nothing can be read.
	/// </summary>
	private static string ExtractBody(XstMessage msg, XstPropertySet props)
	{
		try
		{
			var plain = Str(props, ElementProperties.PropertyCanonicalName.PidTagBody);
			// Plain text wins whenever it has any non-whitespace content, so HTML is only read
			// when the plain body is empty.
			if (!string.IsNullOrWhiteSpace(plain)) return TextUtil.NormalizeWhitespace(plain);

			object? raw = null;
			try { raw = props[ElementProperties.PropertyCanonicalName.PidTagHtml]?.Value; } catch { }
			if (raw is byte[] bytes && bytes.Length > 0)
			{
				System.Text.Encoding? enc = null;
				try { enc = msg.Encoding; } catch { }
				return HtmlToText.Convert(HtmlToText.Decode(bytes, enc));
			}
			if (raw is string html && html.Length > 0)
				return HtmlToText.Convert(html);

			var lazy = msg.Body;
			// A null body yields an empty string, not null, which keeps MailDocument.Body
			// non-null.
			if (lazy?.Text is null) return "";
			return lazy.Format switch
			{
				XstMessageBodyFormat.Html => HtmlToText.Convert(lazy.Text),
				XstMessageBodyFormat.Rtf  => RtfToText.Convert(lazy.Text, SafeEncoding(msg)),
				_                         => TextUtil.NormalizeWhitespace(lazy.Text),
			};
		}
		catch (IOException) { throw; }
		catch { return ""; }
	}

	/// <summary>The message encoding, or null when it can't be read.</summary>
	private static System.Text.Encoding? SafeEncoding(XstMessage msg)
	{
		try { return msg.Encoding; } catch { return null; }
	}

	private static string? Str(XstPropertySet props, ElementProperties.PropertyCanonicalName tag)
	{
		try
		{
			// Only string values count; a tag stored with another type reads as absent.
			return props[tag]?.Value as string is { } s ? Sanitize(s) : null;
		}
		catch (IOException) { throw; }
		catch { return null; }
	}

	private static DateTime? Dt(XstPropertySet props, ElementProperties.PropertyCanonicalName tag)
	{
		try { return props[tag]?.Value as DateTime?; }
		catch (IOException) { throw; }
		catch { return null; }
	}

	private static byte[]? Bytes(XstPropertySet props, ElementProperties.PropertyCanonicalName tag)
	{
		try { return props[tag]?.Value as byte[]; }
		catch (IOException) { throw; }
		catch { return null; }
	}

	private static string FirstSmtp(params string?[] candidates)
	{
		foreach (var c in candidates)
			if (TextUtil.LooksLikeSmtp(c)) return c!.Trim();
		return "";
	}

	private static IEnumerable<Party> SplitDisplayNames(string? display)
	{
		if (string.IsNullOrWhiteSpace(display)) yield break;
		// Entries are split on ';' and trimmed. An entry that looks like SMTP becomes an address,
		// anything else becomes a display name.
		foreach (var raw in display!.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			if (raw.Length == 0) continue;
			yield return TextUtil.LooksLikeSmtp(raw) ? new Party("", raw) : new Party(raw, "");
		}
	}

	private static string Sanitize(string? s)
	{
		if (string.IsNullOrEmpty(s)) return "";
		// Store junk occasionally leaks NULs into subjects/filenames.
		if (s.IndexOf('\0') >= 0) s = s.Replace("\0", "");
		return s.Trim();
	}

	/// <summary>DateTime coercion: dates before 1800 are treated as absent,
	/// Unspecified inputs are treated as UTC; the result is always DateTimeKind.Utc.</summary>
	private static DateTime? AsUtc(DateTime? dt)
	{
		// Years before 1800 are treated as placeholder values, so callers fall through to the next
		// date source.
		if (dt is not { } d || d.Year < 1800) return null;
		return d.Kind switch
		{
			DateTimeKind.Utc   => d,
			DateTimeKind.Local => d.ToUniversalTime(),
			_                  => DateTime.SpecifyKind(d, DateTimeKind.Utc), // Unspecified → assume UTC
		};
	}
}
