using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Lanrera.Windows.Utilities;

public static class ExternalCreateGate
{
    /// <summary>
    /// 408, 425, 429 and any 5xx other than 500, 502 and 504 map to NotReceived. 500, 502 and 504
    /// map to Unknown. Every other status, including 2xx and 4xx, maps to Refused.
    /// </summary>
    public static CreateFailure OfStatus(int status) => status switch
    {
        408 or 425 or 429 => CreateFailure.NotReceived,
        >= 500 and (500 or 502 or 504) => CreateFailure.Unknown,
        >= 500 => CreateFailure.NotReceived,
        _ => CreateFailure.Refused,
    };

    /// <summary>
    /// Connection, name resolution, TLS and proxy failures map to NotReceived. Other HTTP errors,
    /// cancellation and IO errors map to Unknown, and any other exception maps to NotReceived.
    /// </summary>
    public static CreateFailure OfException(Exception ex) => ex switch
    {
        HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError
            or HttpRequestError.NameResolutionError or HttpRequestError.SecureConnectionError
            or HttpRequestError.ProxyTunnelError } => CreateFailure.NotReceived,
        HttpRequestException => CreateFailure.Unknown,
        OperationCanceledException => CreateFailure.Unknown,
        IOException => CreateFailure.Unknown,
        _ => CreateFailure.NotReceived,
    };

    // 기본값 실패는 언제나 다시 보내도 된다. Unknown 은 저장 도중의 예외라
    // 중복 만들기일 수 있어, 같은 요청을 같은 Event-ID 로 보낼 때만 다시 보낸다.
    public static bool MayResend(CreateFailure failure, bool keyed) =>
        failure == default || (failure == CreateFailure.Unknown && keyed);

    /// <summary>지역 일정 식별자로 만드는 Google 이벤트 ID. 다시 보내면 같은 이벤트라 중복되지 않는다.</summary>
    /// <remarks>
    /// SHA-256 앞 20바이트를 32진수 소문자(0-9a-v)로 적어 32자 ID 를 만든다.
    /// </remarks>
    public static string GoogleEventId(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
        {
            throw new ArgumentException("local id required", nameof(localId));
        }

        // The fixed prefix and the trim keep the ID the same for a given local id, whatever
        // surrounding whitespace it has.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("lanrera-event:" + localId.Trim()));
        // 20 bytes are 160 bits, which is exactly 32 base32 characters with no leftover bits.
        return Base32Hex(hash.AsSpan(0, 20));
    }

    /// <summary>지역 일정 식별자로 만드는 Graph transaction ID(16바이트, 소문자 Hex).</summary>
    /// <remarks>
    /// 캘린더 식별자와 저장 시각까지 넣어, 같은 요청을 그대로 다시 보내면 같은 ID 가 나온다.
    /// </remarks>
    public static string GraphTransactionId(string localId, string calendarId, DateTime savedAt)
    {
        if (string.IsNullOrWhiteSpace(localId))
        {
            throw new ArgumentException("local id required", nameof(localId));
        }

        // The calendar id is case-folded and savedAt is turned into UTC ticks. The same save gives
        // the same ID whatever the local offset, while a different savedAt gives a new ID.
        string source = "lanrera-txn:" + localId.Trim() + "|" +
            (calendarId ?? string.Empty).Trim().ToLowerInvariant() + "|" +
            savedAt.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        return Convert.ToHexString(hash.AsSpan(0, 16)).ToLowerInvariant();
    }

    /// <summary>계정까지 넣은 리마인더 키.</summary>
    /// <remarks>
    /// 같은 ID 라도 계정이 다르면 키가 달라진다.
    /// </remarks>
    public static string ReminderKey(string? id, string? emailId, string? accountEmail) =>
        (id ?? string.Empty) + "\u001F" + (emailId ?? string.Empty) + "\u001F" +
        (accountEmail ?? string.Empty).Trim().ToLowerInvariant();

    private static string Base32Hex(ReadOnlySpan<byte> data)
    {
        StringBuilder sb = new((data.Length * 8 + 4) / 5);
        int bits = 0;
        int value = 0;
        foreach (byte b in data)
        {
            // After the masking below, value holds at most 4 leftover bits, so it stays under 12
            // bits and cannot overflow.
            value = (value << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append("0123456789abcdefghijklmnopqrstuv"[(value >> (bits - 5)) & 31]);
                bits -= 5;
            }

            value &= (1 << bits) - 1;
        }

        // Any leftover bits are padded with zeros on the right to fill one last character.
        if (bits > 0)
        {
            sb.Append("0123456789abcdefghijklmnopqrstuv"[(value << (5 - bits)) & 31]);
        }

        return sb.ToString();
    }
}

/// <summary>
/// Why creating an item on an external service (calendar event ...) failed. The default,
/// NotReceived, means the server never got the request, so it may always be sent again.
/// </summary>
public enum CreateFailure
{
    NotReceived,
    Unknown,
    Refused,
}
