using System.Text;

namespace Lanrera.Windows.Imap;

/// <summary>IMAP 메일 코어 보조 — 폴더명 디코딩.</summary>
public static class MailCoreDecoder
{
    /// <summary>서버가 돌려준 IMAP modified UTF-7 폴더명을 표시용 유니코드로 디코딩.</summary>
    public static string DecodeFolderName(string? encoded)
    {
        // Null or empty input is returned unchanged, so null comes back as null despite the
        // non-null return type.
        if (string.IsNullOrEmpty(encoded)) return encoded!;
        var sb = new StringBuilder(encoded.Length);
        int i = 0;
        while (i < encoded.Length)
        {
            char c = encoded[i];
            if (c == '&')
            {
                int j = i + 1;
                if (j >= encoded.Length) { sb.Append('&'); break; }            // 종결자 없이 끝남 — 손실 허용
                int end = j;
                while (end < encoded.Length && encoded[end] != '-') end++;     // '-' 종결자까지가 base64 구간
                if (j == end) sb.Append('&');                                   // "&-" → 리터럴 '&'
                else
                {
                    // Modified UTF-7 uses ',' where standard base64 uses '/', so it is swapped
                    // back before decoding.
                    string b64 = encoded.Substring(j, end - j).Replace(',', '/');
                    // Example: a 6-char run gives pad (4 - 2) % 4 = 2, so "==" is appended; an
                    // 8-char run gives 0.
                    int pad = (4 - b64.Length % 4) % 4;                         // 서버가 패딩을 생략해 보낸다
                    if (pad > 0) b64 += new string('=', pad);
                    try
                    {
                        byte[] raw = Convert.FromBase64String(b64);
                        sb.Append(Encoding.BigEndianUnicode.GetString(raw));    // RFC 3501 — UTF-16 빅엔디안
                    }
                    catch { sb.Append('&'); sb.Append(encoded.Substring(j, end - j)); sb.Append('-'); }
                }
                // Skips past the '-' terminator; when no terminator exists, end equals the length
                // and the loop ends.
                i = end + 1;
            }
            else { sb.Append(c); i++; }
        }
        return sb.ToString();
    }
}
