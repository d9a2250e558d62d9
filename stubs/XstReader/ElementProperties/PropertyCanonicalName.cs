// Part of a stand-in for the XstReader library: it reads a JSON description of a store, not real
// .pst/.ost files (see README.md, "stubs/XstReader").
namespace XstReader.ElementProperties;

/// <summary>
/// The MAPI properties this program reads, by canonical name; each value is the property's id
/// from the published MAPI property list, so a PR_ name and its PidTag name are the same value.
/// </summary>
public enum PropertyCanonicalName : ushort
{
    // strings
    PidTagSubject = 0x0037,
    PidTagMessageClass = 0x001A, PR_MESSAGE_CLASS = 0x001A,
    PidTagSentRepresentingName = 0x0042,
    PidTagSenderName = 0x0C1A,
    PidTagSentRepresentingEmailAddress = 0x0065, PR_SENT_REPRESENTING_EMAIL_ADDRESS = 0x0065,
    PidTagSenderEmailAddress = 0x0C1F, PR_SENDER_EMAIL_ADDRESS = 0x0C1F,
    PidTagSenderSmtpAddress = 0x5D01, PR_SENDER_SMTP_ADDRESS = 0x5D01,
    PidTagSentRepresentingSmtpAddress = 0x5D02, PR_SENT_REPRESENTING_SMTP_ADDRESS = 0x5D02,
    PidTagDisplayBcc = 0x0E02,
    PidTagDisplayCc = 0x0E03,
    PidTagDisplayTo = 0x0E04,
    PR_INTERNET_MESSAGE_ID = 0x1035,
    PidTagBody = 0x1000, PR_BODY = 0x1000,

    // binary
    PidTagHtml = 0x1013, PR_HTML = 0x1013,
    PR_RTF_COMPRESSED = 0x1009,
    PidTagEntryId = 0x0FFF, PR_ENTRYID = 0x0FFF,
    PR_RECORD_KEY = 0x0FF9,
    PidTagSearchKey = 0x300B, PR_SEARCH_KEY = 0x300B,
    PR_SOURCE_KEY = 0x65E0,
    PR_CHANGE_KEY = 0x65E2,
    PidTagConversationId = 0x3013,
    PidTagConversationIndex = 0x0071,

    // times
    PidTagClientSubmitTime = 0x0039,
    PidTagMessageDeliveryTime = 0x0E06,
    PidTagCreationTime = 0x3007,
    PidTagLastModificationTime = 0x3008, PR_LAST_MODIFICATION_TIME = 0x3008,

    // 32-bit integers
    PidTagMessageFlags = 0x0E07,
    PidTagMessageSize = 0x0E08,
    PR_NATIVE_BODY = 0x1016,
    PidTagInternetCodepage = 0x3FDE,
    PidTagMessageCodepage = 0x3FFD,
    PR_LTP_ROW_ID = 0x67F2,
    PR_LTP_ROW_VER = 0x67F3,
}

/// <summary>The MAPI types of the properties above (the low word of a property tag).</summary>
internal enum PropertyType : ushort
{
    Integer32 = 0x0003,
    String = 0x001F,
    Time = 0x0040,
    Binary = 0x0102,
}

internal static class PropertyTypes
{
    /// <summary>Each property's type, as the published MAPI property list gives it.</summary>
    public static PropertyType Of(PropertyCanonicalName name) => name switch
    {
        PropertyCanonicalName.PidTagHtml or PropertyCanonicalName.PR_RTF_COMPRESSED
            or PropertyCanonicalName.PidTagEntryId or PropertyCanonicalName.PR_RECORD_KEY
            or PropertyCanonicalName.PidTagSearchKey or PropertyCanonicalName.PR_SOURCE_KEY
            or PropertyCanonicalName.PR_CHANGE_KEY or PropertyCanonicalName.PidTagConversationId
            or PropertyCanonicalName.PidTagConversationIndex => PropertyType.Binary,
        PropertyCanonicalName.PidTagClientSubmitTime or PropertyCanonicalName.PidTagMessageDeliveryTime
            or PropertyCanonicalName.PidTagCreationTime
            or PropertyCanonicalName.PidTagLastModificationTime => PropertyType.Time,
        PropertyCanonicalName.PidTagMessageFlags or PropertyCanonicalName.PidTagMessageSize
            or PropertyCanonicalName.PR_NATIVE_BODY or PropertyCanonicalName.PidTagInternetCodepage
            or PropertyCanonicalName.PidTagMessageCodepage or PropertyCanonicalName.PR_LTP_ROW_ID
            or PropertyCanonicalName.PR_LTP_ROW_VER => PropertyType.Integer32,
        _ => PropertyType.String, // every other name above is a string
    };
}
