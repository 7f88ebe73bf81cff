using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// 이 기기의 로컬 계정 데이터가 어느 계정 것인지 — 로그인할 때 세션 이메일과 맞춰
/// 쌓인 식별자를 지울지 결정하는 판정(신원 잠금).
///
/// 판정은 한 방향이다 — 틀리게 보면 데이터가 사라진다.
///  · 이 기기에 쌓인 로컬 계정이 없다 → 지울 것이 없다
///  · 기록이 있고 같은 서버에서 그 사람이 방금 들어온 사람과 같다 → 같은 계정(지우지 않는다),
///    다르면 남의 계정
///  · 기록이 없거나(설치·옛 버전) 다른 서버의 기록이면 → 세션 이메일을 알 수 없을 때와
///    이 기기에 쌓인 주소 중 하나와 겹칠 때는 같은 계정. 겹치지 않으면 남의 계정으로 본다.
///
/// 기록에는 이메일도, 세션 토큰도 넣지 않는다 — 사용자를 가리키는 해시 하나와 서버
/// 주소뿐.
/// </summary>
public static class DeviceAccountOwner
{
    internal const string FileName = "device-account-owner.json";

    internal static string FilePath(string? root = null) =>
        Path.Combine(string.IsNullOrEmpty(root) ? AppDataFolder.Root : root, FileName);

    /// <summary>세션 사용자 id의 지문(미가공 id를 파일에 남기지 않는다). 옛 서버(userId 없음)는 빈 값.</summary>
    internal static string Fingerprint(string userId) =>
        string.IsNullOrWhiteSpace(userId)
            ? string.Empty
            : Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes("lanrera-device-owner:" + userId.Trim()))).ToLowerInvariant();

    public enum Verdict
    {
        NothingOnDevice,  // 쌓인 로컬 계정 없음 — 지울 것이 없다
        SameAccount,      // 판정 결과 같은 사람(보존)
        DifferentAccount, // 판정 결과 남의 계정(→ 지운다)
    }

    /// <summary>
    /// 순수 판정. 반환: (결론, 근거 한 줄 — 로그용). 서버 주소는 대소문자를 가리지 않고
    /// 비교한다. localEmails는 이 기기에 쌓인 로컬 주소들.
    /// </summary>
    internal static (Verdict Verdict, string Reason) Decide(
        Record? recorded, string host, string userFingerprint,
        IReadOnlyCollection<string> localEmails, string? sessionEmail)
    {
        // An empty list short-circuits before the record is consulted, so a device with no local
        // accounts is never wiped, even when the record names someone else.
        if (localEmails == null || localEmails.Count == 0)
        {
            return (Verdict.NothingOnDevice, "no_local_accounts");
        }
        // A record counts only when its user hash is non-empty and its host matches
        // case-insensitively; a record from another server falls through to the email comparison.
        if (recorded is not null && !string.IsNullOrEmpty(recorded.User)
            && string.Equals(recorded.Host ?? string.Empty, host ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            // Fingerprints are lowercase hex built the same way each time, so ordinal comparison
            // is enough. An empty session fingerprint never equals a stored non-empty one, so it
            // yields DifferentAccount.
            return string.Equals(recorded.User, userFingerprint, StringComparison.Ordinal)
                ? (Verdict.SameAccount, "recorded_user")
                : (Verdict.DifferentAccount, "recorded_user");
        }
        var why = recorded is null ? "no_record" : "other_host";
        var session = sessionEmail?.Trim();
        // Without a session email there is nothing to compare, so this leans toward keeping the
        // data rather than wiping it.
        if (string.IsNullOrEmpty(session))
        {
            return (Verdict.SameAccount, why + "+email_unknown");
        }
        // Both sides are trimmed and compared case-insensitively; null entries in the list never
        // match.
        return localEmails.Any(e => string.Equals(e?.Trim(), session, StringComparison.OrdinalIgnoreCase))
            ? (Verdict.SameAccount, why + "+email_overlap")
            : (Verdict.DifferentAccount, why + "+email_no_overlap");
    }

    /// <summary>
    /// 기록을 읽는다. 없음·손상·읽기 실패는 null — 호출자가 "기록 없음"으로 보고 주소 겹침으로
    /// 판정한다. 부작용: 파일이 있는데 못 읽으면 경고 로그.
    /// </summary>
    internal static Record? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var rec = JsonSerializer.Deserialize<Record>(File.ReadAllText(path));
            // A record with an empty user is treated like a missing record, which matches Decide
            // ignoring empty users.
            if (rec is null || string.IsNullOrEmpty(rec.User))
            {
                Log.Warning("[기기주인] 기록 형식 이상 — 기록 없음으로 본다(주소 겹침으로 판정)");
                return null;
            }
            return rec;
        }
        catch (Exception ex)
        {
            Log.Warning("[기기주인] 기록 읽기 실패 — 기록 없음으로 본다(주소 겹침으로 판정) kind={Kind}", ex.GetType().Name);
            return null;
        }
    }

    /// <summary>기록을 쓴다(임시 파일 → 이동). 실패는 경고만 남기고 false — 다음 로그인 확인이 다시 쓴다.</summary>
    internal static bool Write(string path, string host, string userFingerprint)
    {
        // An empty fingerprint (server without a user id) is never written, because Read would
        // reject it anyway.
        if (string.IsNullOrEmpty(userFingerprint)) return false;
        var tmp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Record(host ?? string.Empty, userFingerprint)));
            // Writing to a temporary file and then moving it means a crash mid-write leaves either
            // the old record or the new one, never a half-written file.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning("[기기주인] 기록 쓰기 실패 — 다음 로그인 확인이 다시 쓴다 kind={Kind}", ex.GetType().Name);
            // Cleanup failure is only logged, so that Write still returns false instead of
            // throwing.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception cleanupEx) { Log.Debug("[기기주인] 임시 파일 정리 실패(무시) kind={Kind}", cleanupEx.GetType().Name); }
            return false;
        }
    }

    /// <summary>
    /// 기록을 지운다 — 이 기기에 남은 로컬 계정 데이터가 없으면 기록도 무의미하므로 정리한다.
    /// 기록이 없거나 지우지 못하면 false.
    /// </summary>
    internal static bool Forget(string path, string reason)
    {
        try
        {
            if (!File.Exists(path)) return false;
            File.Delete(path);
            Log.Information("[기기주인] 기록 지움 — 이 기기에 남은 계정 데이터 없음 (reason={Reason})", reason);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning("[기기주인] 기록 지우기 실패 — 다음 로그인이 계정 줄로 다시 판정한다 (reason={Reason}) kind={Kind}", reason, ex.GetType().Name);
            return false;
        }
    }

    internal sealed record Record(
        [property: JsonPropertyName("host")] string Host,
        [property: JsonPropertyName("user")] string User);
}
