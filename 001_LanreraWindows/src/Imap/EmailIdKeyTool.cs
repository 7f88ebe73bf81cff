using System.Globalization;

namespace Lanrera.Windows.Imap;

/// <summary>수신 항목 키(EmailEntity.Id) 산출 순수 함수.</summary>
public static class EmailIdKeyTool
{
    /// <summary>수신 경로 통합 진입점 — <paramref name="gmailMessageId"/> != 0이면 형식 1(Gmail), 0이면 형식 2(폴더 경로 · uid, 폴더가 비면 INBOX).</summary>
    public static string? Compute(ulong gmailMessageId, uint uid, string? folderPath)
        => gmailMessageId != 0
            ? FromGmail(gmailMessageId)
            : FolderScoped(string.IsNullOrEmpty(folderPath) ? "INBOX" : folderPath, uid);

    /// <summary>형식 1 — X-GM-MSGID 문자열.</summary>
    public static string FromGmail(ulong gmailMessageId) => gmailMessageId.ToString(CultureInfo.InvariantCulture);

    /// <summary>형식 2 — "폴더 경로:uid".</summary>
    public static string FolderScoped(string folderPath, long uid)
        => folderPath + ":" + uid.ToString(CultureInfo.InvariantCulture);

    /// <summary>형식 2 읽기 — "폴더 경로:uid" 에서 경로와 uid(0 보다 큰 수)를 꺼낸다.</summary>
    public static bool TryParseFolderScoped(string id, out string folderPath, out uint uid)
    {
        var colon = id.LastIndexOf(':');
        folderPath = colon > 0 ? id[..colon] : string.Empty;
        uid = 0;
        return colon > 0 && uint.TryParse(id[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out uid) && uid > 0;
    }
}
