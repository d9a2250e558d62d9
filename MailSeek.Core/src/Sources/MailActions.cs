/*
 * Maps each MailAction to its display title, falling back to the enum value's name for any action
 * without a listed title.
 */
namespace MailSeek.Core.Sources;

public static class MailActions
{
    public static string Title(MailAction action) => action switch
    {
        MailAction.Reply => "Reply",
        MailAction.ReplyAll => "Reply all",
        MailAction.Forward => "Forward",
        MailAction.Flag => "Flag for follow-up",
        MailAction.ClearFlag => "Clear flag",
        MailAction.Move => "Move to folder",
        _ => action.ToString(),
    };
}
