/*
 * Reports failures while loading and showing an email body: missing raw data, parser setup or
 * fallback, empty or undecodable bodies, and failed detail fetches. Most entry points are one-line
 * calls into Emit with a fixed error code, module name and "op" tag. ParserInitFailed,
 * FetchDetailFailed and SourceHTMLNil build their own tag maps instead, adding the raw size, a
 * normalized account reference, or the content lengths. Every path adds email_id only when one is
 * given and the account hash only when it is non-empty. Every path then passes the map to
 * SensorHub.Escalate with an empty function name.
 */
namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// Sensor bridge for email parse / body-fetch failures.
/// </summary>
public static class EmailParseSensor
{
    /// <summary>
    /// Returns "-" in place of a null or empty current screen name.
    /// </summary>
    private static string SafeScreen()
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        return string.IsNullOrEmpty(screen) ? "-" : screen;
    }

    /// <summary>
    /// Shared path for the simple events: it builds the tag map from op, the optional email id and
    /// the account hash, and escalates under the given code and module.
    /// </summary>
    private static void Emit(ErrorCode code, string module, string op,
                             string? emailId, string? accountEmail,
                             ErrorLevel level = ErrorLevel.Error)
    {
        var ctx = new Dictionary<string, string>
        {
            ["op"] = op
        };
        // A null id leaves the email_id key out entirely instead of storing an empty value.
        if (emailId is not null) ctx["email_id"] = emailId;
        var aHash = TelemetryRuntime.ComputeAccountHash(accountEmail);
        if (!string.IsNullOrEmpty(aHash)) ctx["accountIdHash"] = aHash;
        // Only Warning is passed through as is; any other level, including ones other than Error,
        // is sent as Error. In this class only ParserFallbackRaw passes Warning. The Error branch
        // passes three explicit nulls in place of the optional parameters before the tags.
        if (level == ErrorLevel.Warning)
            SensorHub.Escalate(code, SafeScreen(), module, "", ErrorLevel.Warning, extraTags: ctx);
        else
            SensorHub.Escalate(code, SafeScreen(), module, "", ErrorLevel.Error, null, null, null, ctx);
    }

    /// <summary>Body khong co raw data -> Parse fail.</summary>
    public static void NoRawData(string? emailId = null, string? accountEmail = null) =>
        Emit(ErrorCode.EmailParseFailed, "EmailBodyEntity", "no_raw_data", emailId, accountEmail);

    /// <summary>Parser init fail, kem kich thuoc raw data.</summary>
    public static void ParserInitFailed(int rawSize, string? emailId = null, string? accountEmail = null)
    {
        // Reported under XamlParseException rather than the parse-failure code used by NoRawData,
        // with the raw data size as its own tag.
        var ctx = new Dictionary<string, string>
        {
            ["op"] = "parser_init_failed",
            ["size"] = rawSize.ToString()
        };
        if (emailId is not null) ctx["email_id"] = emailId;
        var aHash = TelemetryRuntime.ComputeAccountHash(accountEmail);
        if (!string.IsNullOrEmpty(aHash)) ctx["accountIdHash"] = aHash;
        SensorHub.Escalate(ErrorCode.XamlParseException, SafeScreen(), "EmailBodyEntity", "",
            ErrorLevel.Error, extraTags: ctx);
    }

    /// <summary>Body fetch fail.</summary>
    public static void BodyFetchFailed(string? emailId = null, string? accountEmail = null) =>
        Emit(ErrorCode.UiCorruptedEmailBody, "EmailContentView", "body_fetch_failed", emailId, accountEmail);

    /// <summary>Parse fail -> fallback raw (warning).</summary>
    public static void ParserFallbackRaw(string? emailId = null, string? accountEmail = null) =>
        Emit(ErrorCode.UiCorruptedEmailBody, "EmailContentView", "parser_fallback_raw", emailId, accountEmail, ErrorLevel.Warning);

    /// <summary>Body rong.</summary>
    public static void EmptyBody(string? emailId = null, string? accountEmail = null) =>
        Emit(ErrorCode.UiCorruptedEmailBody, "EmailContentView", "empty_body", emailId, accountEmail);

    /// <summary>Raw extract fail.</summary>
    public static void RawExtractFailed(string? emailId = null, string? accountEmail = null) =>
        Emit(ErrorCode.UiCorruptedEmailBody, "EmailContentView", "raw_extract_failed", emailId, accountEmail);

    /// <summary>Raw decode fail.</summary>
    public static void RawDecodeFailed(string? emailId = null, string? accountEmail = null) =>
        Emit(ErrorCode.UiCorruptedEmailBody, "EmailContentView", "raw_decode_failed", emailId, accountEmail);

    /// <summary>Khong co du lieu local cho email.</summary>
    public static void NoLocalData(string? emailId = null, string? accountEmail = null) =>
        Emit(ErrorCode.UiCorruptedEmailBody, "EmailContentView", "no_local_data", emailId, accountEmail);

    /// <summary>
    /// Fetch detail fail, kem account ref da chuan hoa.
    /// </summary>
    public static void FetchDetailFailed(string? emailId = null, string? account = null)
    {
        // Unlike the Emit events, this one is filed under NetApiCallFailed and can also carry a
        // readable account reference next to the hash.
        var ctx = new Dictionary<string, string>
        {
            ["op"] = "fetch_detail_failed"
        };
        if (emailId is not null) ctx["email_id"] = emailId;
        // The account tag goes through PIIRedactor.NormalizedAccountRef and is set only for a
        // non-null account; the hash below is computed from the same raw account value.
        if (account is not null) ctx["account"] = PIIRedactor.NormalizedAccountRef(account);
        var aHash = TelemetryRuntime.ComputeAccountHash(account);
        if (!string.IsNullOrEmpty(aHash)) ctx["accountIdHash"] = aHash;
        SensorHub.Escalate(ErrorCode.NetApiCallFailed, SafeScreen(), "EmailContentView", "",
            ErrorLevel.Error, extraTags: ctx);
    }

    /// <summary>
    /// Source HTML nil, kem do dai content / html / plain.
    /// </summary>
    public static void SourceHTMLNil(string? emailId = null, string? account = null,
                                     int contentLen = 0, int htmlLen = 0, int plainLen = 0)
    {
        // All three lengths are always sent and default to 0, so a call with no lengths reports
        // contentLen, htmlLen and plainLen as "0", "0" and "0".
        var ctx = new Dictionary<string, string>
        {
            ["op"] = "source_html_nil",
            ["contentLen"] = contentLen.ToString(),
            ["htmlLen"] = htmlLen.ToString(),
            ["plainLen"] = plainLen.ToString()
        };
        if (emailId is not null) ctx["email_id"] = emailId;
        // Follows the same rule as FetchDetailFailed: the normalized account reference only for a
        // non-null account, and the hash only when it is non-empty.
        if (account is not null) ctx["account"] = PIIRedactor.NormalizedAccountRef(account);
        var aHash = TelemetryRuntime.ComputeAccountHash(account);
        if (!string.IsNullOrEmpty(aHash)) ctx["accountIdHash"] = aHash;
        SensorHub.Escalate(ErrorCode.NetApiCallFailed, SafeScreen(), "EmailContentView", "",
            ErrorLevel.Error, extraTags: ctx);
    }
}
