/*
 * Defines the six kind strings and three conversions involving them. FromMessageClass always
 * returns one of the constants, Normalize returns one or null, and Label turns a kind into a
 * capitalised display word.
 */
namespace MailSeek.Core.Models;

public static class MessageKinds
{
    public const string Mail = "mail";
    public const string Appointment = "appointment";
    public const string Contact = "contact";
    public const string Task = "task";
    public const string Note = "note";
    public const string Other = "other";

    public static readonly string[] All = { Mail, Appointment, Contact, Task, Note, Other };

    /// <summary>Maps an item's message class onto a kind. Empty classes are mail, unknown ones are other.</summary>
    public static string FromMessageClass(string? messageClass)
    {
        if (string.IsNullOrEmpty(messageClass))
        {
            return Mail;
        }

        // Arms are tried in order with a case-insensitive prefix test, and the first match wins.
        // So "IPM.Schedule.Meeting.Request" is Mail even though it is a calendar message, and
        // "ipm.note.smime" is Mail too.
        return messageClass switch
        {
            _ when messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase) => Mail,
            _ when messageClass.StartsWith("IPM.Post", StringComparison.OrdinalIgnoreCase) => Mail,
            _ when messageClass.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase) => Mail,
            _ when messageClass.StartsWith("REPORT.", StringComparison.OrdinalIgnoreCase) => Mail,
            _ when messageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) => Appointment,
            _ when messageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase) => Contact,
            _ when messageClass.StartsWith("IPM.DistList", StringComparison.OrdinalIgnoreCase) => Contact,
            _ when messageClass.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase) => Task,
            _ when messageClass.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase) => Note,
            _ => Other,
        };
    }

    /// <summary>Parses a user-supplied kind filter. Null when the string names no kind.</summary>
    public static string? Normalize(string? input)
    {
        // The input is trimmed and lowercased first, so " Events " gives Appointment. Each kind
        // name maps to itself, and anything unlisted, including empty input, gives null.
        return (input ?? "").Trim().ToLowerInvariant() switch
        {
            "mail" or "email" or "e-mail" or "emails" or "message" or "messages" => Mail,
            "appointment" or "appointments" or "event" or "events" or "meeting" or "meetings" or "calendar" => Appointment,
            "contact" or "contacts" or "person" or "people" => Contact,
            "task" or "tasks" or "todo" => Task,
            "note" or "notes" => Note,
            "other" => Other,
            _ => null,
        };
    }

    public static string Label(string kind)
    {
        // Matching is exact and case-sensitive, so "MAIL" or any unknown string gets "Other".
        return kind switch
        {
            Mail => "Mail",
            Appointment => "Appointment",
            Contact => "Contact",
            Task => "Task",
            Note => "Note",
            _ => "Other",
        };
    }
}
