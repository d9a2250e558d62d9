using System.Text;
using MailSeek.Core.Models;
using MailSeek.Core.Text;
using XstReader;

namespace MailSeek.Core.Stores;

/// <summary>
/// Reads one message's full body + attachments straight from the data file at
/// preview time, keyed by its store path, folder path and NID: open the store,
/// navigate to the message's folder, scan for the matching NID, and decode.
/// </summary>
public static class XstPreviewReader
{
	/// <summary>
	/// Single-message body + attachment preview. Returns null if the store
	/// can't be opened, the NID can't be located, or reading fails.
	/// </summary>
	public static PreviewContent? TryRead(string storePath, string folderPath, uint nid)
	{
		// NID 0 never identifies a message, so it is rejected before the file is opened.
		if (nid == 0) return null;
		if (string.IsNullOrEmpty(storePath) || !File.Exists(storePath)) return null;

		try
		{
			// Signed/encrypted payloads are not processed on load.
			using var file = new XstFile(storePath) { ProcessSignedOrEncryptedOnLoad = false };
			var folder = Navigate(file, folderPath);
			if (folder is null) return null;

			// This is a linear scan of the folder. A NID missing from that exact folder yields
			// null even if the message exists elsewhere.
			var msg = folder.GetMessages().FirstOrDefault(m => m.NidValue == nid);
			if (msg is null) return null;

			// Touch the props so the body resolves.
			_ = msg.Properties.Items;

			var body = XstMessageMapper.BodyText(msg);

			// Html: PidTagHtml as bytes (decoded with the message encoding) or string.
			string? html = null;
			try
			{
				object? raw = msg.Properties[ElementProperties.PropertyCanonicalName.PidTagHtml]?.Value;
				Encoding? enc = null;
				try { enc = msg.Encoding; } catch { }
				html = raw switch
				{
					byte[] b when b.Length > 0 => HtmlToText.Decode(b, enc),
					string s                   => s,
					_                          => null,
				};
				if (string.IsNullOrWhiteSpace(html)) html = null;
			}
			catch { /* no text Html body */ }

			var atts = new List<AttachmentPreview>();
			// Unlike the mapper, an error reading attachments here lands in the outer catch and
			// nulls the whole preview.
			if (msg.HasAttachments)
			{
				foreach (var a in msg.Attachments)
				{
					if (a.Hide) continue;                 // hidden (inline) parts
					// File attachments only — embedded messages are skipped.
					if (!a.IsFile) continue;
					var name = a.FileNameForSaving ?? a.DisplayName ?? "";
					if (name.Length == 0) continue;

					// Both checks run BEFORE SaveToStream, so unsupported or
					// oversized attachments are never read: they show name + size
					// + a note.
					if (!AttachmentText.IsSupported(name))
					{
						atts.Add(new AttachmentPreview(name, a.Size, "",
							"preview not available for this file type"));
						continue;
					}
					// 30 MB cap: attachments above it are listed but never loaded into memory.
					if (a.Size > 30L * 1024 * 1024)
					{
						atts.Add(new AttachmentPreview(name, a.Size, "",
							"too large to preview"));
						continue;
					}
					using var ms = new MemoryStream();
					a.SaveToStream(ms);
					var text = AttachmentText.Extract(name, ms.ToArray(), 200000);
					atts.Add(new AttachmentPreview(name, a.Size, text,
						text.Length == 0 ? "no readable text" : null));
				}
			}

			return new PreviewContent
			{
				Body = body,
				Html = html,
				Attachments = atts,
				Source = "data file",
			};
		}
		catch
		{
			// A catch-all also covers a missing folder segment and an empty folderPath
			// (segments[0] throws).
			return null; // hard failure: caller falls back
		}
	}

	/// <summary>
	/// Walk the folder tree to the target folder by following the recorded
	/// FolderPath, matching DisplayName at each level (case-insensitive). The
	/// first segment is searched breadth-first down to depth 3; later segments
	/// are looked up directly under the previous one.
	/// </summary>
	private static XstFolder? Navigate(XstFile file, string folderPath)
	{
		var segments = folderPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
		XstFolder? current = null;

		// Segment 0: BFS with depth cap.
		var q = new Queue<(XstFolder folder, int depth)>();
		q.Enqueue((file.RootFolder, 0));
		while (q.Count > 0 && current is null)
		{
			var (folder, depth) = q.Dequeue();
			foreach (var child in folder.Folders)
			{
				// The first matching name at the shallowest level wins, so a same-named folder
				// deeper in the tree is never reached.
				if (string.Equals(child.DisplayName, segments[0], StringComparison.OrdinalIgnoreCase))
				{
					current = child;
					break;
				}
				// Depth 3 is the last level whose children are queued, so the first segment can
				// match up to four levels below the root.
				if (depth < 3)
					q.Enqueue((child, depth + 1));
			}
		}
		if (current is null) return null;

		// Segments 1..N: direct lookup at each level.
		for (int i = 1; i < segments.Length; i++)
		{
			var seg = segments[i];
			current = current.Folders.FirstOrDefault(s =>
				string.Equals(s.DisplayName, seg, StringComparison.OrdinalIgnoreCase));
			if (current is null) return null;
		}

		return current;
	}
}
