/*
 * Keeps per-account secrets and OAuth token bundles. Secrets go first to an OS secret vault under
 * a lowercased per-account resource name; if the vault fails, they fall back to protected files in
 * the secrets directory, and token bundles are only ever kept in such files. Reads separate
 * "confirmed absent" from "lookup failed", so a passing vault error is not taken as a missing
 * credential. Every removal records each deletion or failure in a RemovalTally and returns a
 * CredentialRemoval, so callers can tell whether anything was left behind. A small monitor below
 * tracks one outstanding-failure flag and publishes a recovery event on the bus.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Utilities;

public sealed class CredentialStorage
{
    private const string DefaultResource = "lanrera.credentials.generic";
    private const string PerAccountResourcePrefix = "lanrera.credentials.";
    /// <summary>
    /// Becomes part of a file name rather than a vault resource, giving files like
    /// "{hash}__accessToken_.bin" next to "{hash}__secret.bin".
    /// </summary>
    private const string AccessTokenPrefix = "accessToken_";

    /// <summary>ERROR_NOT_FOUND(1168) 을 HResult 로 감싼 값 — 자격 저장소가 '그 항목 없음' 을 알리는 표현.</summary>
    private const int ElementNotFoundHResult = unchecked((int)0x80070490);

    /// <summary>한 계정에 묶일 수 있는 메일 주소 상한.</summary>
    public const int MaxLinkedEmails = 5;

    private readonly AppPaths _paths;
    private readonly ISecretProtector _secrets;

    public CredentialStorage(AppPaths paths, ISecretProtector secrets)
    {
        _paths = paths;
        _secrets = secrets;

        // Runs on every construction; a failure here is only logged, so construction itself does
        // not throw from this step.
        PurgeLegacyIndex();
    }

    // 저장 전에 그 계정 것을 모두 지운다(덮어쓰기).

    public void SaveSecret(string account, string secret)
    {
        try
        {
            // Any vault exception from open, old-entry removal or add drops to the file fallback
            // below; exceptions from SaveDpapi inside the catch blocks reach the caller.
            var vault = SecretVault.Open();
            var resource = PerAccountResourcePrefix + account.ToLowerInvariant();

            // Old entries are removed before the add so the resource holds only the new secret; if
            // listing them fails, SafeRetrieveAll yields nothing and the add still runs.
            foreach (var old in SafeRetrieveAll(vault, resource))
            {
                vault.Remove(old.Resource, old.UserName);
            }

            vault.Add(resource, account, secret);
        }
        catch (PlatformNotSupportedException)
        {
            Log.Debug("자격 증명 저장소 없음 — 앱 암호 저장으로 reason=vault_unsupported");
            SaveDpapi(account, "secret", Encoding.UTF8.GetBytes(secret));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "자격 증명 저장소 저장 실패 — DPAPI 로 폴백");
            SaveDpapi(account, "secret", Encoding.UTF8.GetBytes(secret));
        }
    }

    public string? GetSecret(string account)
    {
        // The bool is dropped, so null here means either "never stored" or "could not be read".
        TryGetSecret(account, out var secret);
        return secret;
    }

    /// <summary>'그 항목이 명시적으로 없음' 과 '조회가 일시 실패' 를 구별한다.<br/>
    /// <b>볼트가 실패했어도 DPAPI 폴백 경로는 시도한다.</b></summary>
    public bool TryGetSecret(string account, out string? secret)
    {
        secret = null;
        // A blank account returns false, meaning undetermined, before any vault or file access.
        if (string.IsNullOrWhiteSpace(account)) return false;

        var resource = PerAccountResourcePrefix + account.ToLowerInvariant();

        // 볼트에 항목이 없음이 확인됐을 때만 참 — DPAPI 파일도 없으면 그대로 '없음' 으로 돌려준다.
        bool vaultAbsent = false;
        try
        {
            var vault = SecretVault.Open();
            secret = vault.Retrieve(resource, account).Password;
            return true;
        }
        catch (Exception ex)
        {
            // Not-found exceptions, the ERROR_NOT_FOUND HResult and an unsupported platform all
            // count as confirmed absence from the vault.
            vaultAbsent = ex is SecretNotFoundException || ex.HResult == ElementNotFoundHResult || ex is PlatformNotSupportedException;
            if (!vaultAbsent)
            {
                // 열거로 항목 부재를 확인할 수 있으면 '없음' 으로 본다.
                try
                {
                    bool enumerated;
                    // Only a successful full enumeration with no entry whose resource matches
                    // case-insensitively upgrades the failure to absence; if enumeration throws,
                    // the result stays undetermined.
                    var all = SafeRetrieveAllOfVault(SecretVault.Open(), out enumerated);
                    if (enumerated)
                    {
                        vaultAbsent = !all.Any(
                            e => e.Resource != null && string.Equals(e.Resource, resource, StringComparison.OrdinalIgnoreCase));
                    }
                }
                catch (Exception enumEx)
                {
                    Log.Warning(enumEx,
                        "[CredentialStorage] 볼트 부재 증명(열거) 실패 — 판정 보류 {Account}",
                        account
                    );
                }
            }
            if (!vaultAbsent)
            {
                Log.Warning(ex,
                    "[CredentialStorage] 자격 증명 저장소 조회 실패 — '저장된 적 없음' 과 구별해 보류 {Account}",
                    account
                );
            }
        }

        // TryLoadDpapi returns false only when an existing file cannot be read or unprotected,
        // which makes the whole lookup undetermined even if the vault was confirmed empty.
        if (!TryLoadDpapi(account, "secret", out var raw))
            return false;
        if (raw != null)
        {
            secret = Encoding.UTF8.GetString(raw);
            return true;
        }

        // No file exists here. This returns true with a null secret when both stores are confirmed
        // empty, and false when the vault outcome remains unknown.
        return vaultAbsent;
    }

    public CredentialRemoval RemoveSecret(string account)
    {
        var tally = new RemovalTally();
        // Vault entries are removed first and then the file, both counted in one tally; an account
        // stored nowhere yields Total 0 and Ok true.
        RemoveVaultEntries(account, tally);
        DeleteDpapi(account, "secret", tally);

        tally.WarnIfFailed("secret", account);
        return tally.Result;
    }

    public void StoreTokenBundle(string accountEmail, TokenBundle bundle)
    {
        var json = JsonSerializer.Serialize(bundle);
        var data = Encoding.UTF8.GetBytes(json);
        // The JSON is protected and written over any earlier bundle for the same lowercased email,
        // since the path depends only on email and prefix.
        SaveDpapi(accountEmail, AccessTokenPrefix, data);
    }

    public TokenBundle? LoadTokenBundle(string accountEmail)
    {
        // A missing file and an unreadable file both come back as null here, so both look like "no
        // bundle".
        var data = LoadDpapi(accountEmail, AccessTokenPrefix);
        if (data == null) return null;

        try
        {
            var json = Encoding.UTF8.GetString(data);
            // Invalid JSON is caught below and logged, returning null.
            return JsonSerializer.Deserialize<TokenBundle>(json);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "TokenBundle deserialization failed for {Email}", accountEmail);
            return null;
        }
    }

    public CredentialRemoval RemoveTokenBundle(string accountEmail)
    {
        var tally = new RemovalTally();
        DeleteDpapi(accountEmail, AccessTokenPrefix, tally);

        tally.WarnIfFailed("token_bundle", accountEmail);
        return tally.Result;
    }

    public CredentialRemoval RemoveAllLanreraCredentials()
    {
        var tally = new RemovalTally();
        // Ends up as "ok", "empty", "n/a" or a failure label, and appears only in the closing log
        // line.
        var vaultState = "ok";

        try
        {
            var vault = SecretVault.Open();
            List<VaultEntry> entries;
            try
            {
                // Keeps every entry whose resource begins with the per-account prefix or equals
                // the default resource, compared case-insensitively.
                entries = vault.RetrieveAll()
                    .Where(e => e.Resource != null &&
                                (e.Resource.StartsWith(PerAccountResourcePrefix, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(e.Resource, DefaultResource, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
            }
            catch (Exception ex) when (IsVaultAbsentOrUnavailable(ex))
            {
                // Not-found shapes are reported as "empty"; other unavailable shapes are reported
                // as "n/a". Neither adds a failure to the tally.
                vaultState = ex is SecretNotFoundException || ex.HResult == ElementNotFoundHResult ? "empty" : "n/a";
                entries = [];
            }
            catch (Exception ex)
            {
                // A real enumeration failure counts as one failure, and no vault entries are
                // removed.
                vaultState = "열거 실패";
                tally.Fail(ex);
                entries = [];
            }

            foreach (var entry in entries)
            {
                try
                {
                    // Each entry is removed on its own, so one failure does not stop the rest.
                    vault.Remove(entry.Resource!, entry.UserName);
                    tally.Ok();
                }
                catch (Exception ex)
                {
                    tally.Fail(ex);
                }
            }
        }
        catch (Exception ex) when (IsVaultAbsentOrUnavailable(ex))
        {
            // The vault could not be opened because it is absent or unavailable; this is recorded
            // as state only, not as a failure.
            vaultState = "n/a";
        }
        catch (Exception ex)
        {
            vaultState = "열기 실패";
            tally.Fail(ex);
        }

        // 비밀 파일과 옛 목록 파일까지 비운다.
        try
        {
            if (Directory.Exists(_paths.SecretsDir))
            {
                // Deletes every .bin file in the secrets directory, not only files for known
                // accounts; if the directory is missing, nothing is counted.
                foreach (var file in Directory.GetFiles(_paths.SecretsDir, "*.bin"))
                {
                    try
                    {
                        File.Delete(file);
                        tally.Ok();
                    }
                    catch (Exception ex)
                    {
                        tally.Fail(ex);
                    }
                }

                if (File.Exists(IndexPath))
                {
                    try
                    {
                        File.Delete(IndexPath);
                        tally.Ok();
                    }
                    catch (Exception ex)
                    {
                        tally.Fail(ex);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            tally.Fail(ex);
        }

        // 암호 보호/해제에 쓰는 저장된 키도 지운다 — 못 지우면 실패로 센다.
        try
        {
            // Forgetting the stored protection key comes after the file sweep; a false return
            // counts as a failure just as an exception does.
            if (!_secrets.ForgetStoredKey())
            {
                tally.Fail(new InvalidOperationException("ForgetStoredKey"));
            }
        }
        catch (Exception ex)
        {
            tally.Fail(ex);
        }

        var result = tally.Result;
        // Ok means no step failed, so Removed equals Total, which may be 0.
        if (result.Ok)
        {
            Log.Information(
                "[CredentialStorage] 비밀 폐기 {Removed}/{Total} · 실패 0 scope=all vault={VaultState}",
                result.Removed, result.Total, vaultState
            );
        }
        else
        {
            Log.Warning(
                "[CredentialStorage] 비밀 폐기 {Removed}/{Total} · 실패 {Failed}(첫 kind={Kind}) scope=all vault={VaultState} — OS 저장소 · 비밀 폴더에 남았을 수 있다",
                result.Removed, result.Total, result.Failed, result.FirstFailKind ?? "?", vaultState
            );
        }

        return result;
    }

    /// <summary>계정 하나에 붙은 OS 비밀 항목 폐기.</summary>
    private static void RemoveVaultEntries(string account, RemovalTally tally)
    {
        ISecretVault vault;
        List<VaultEntry> entries;
        try
        {
            vault = SecretVault.Open();
            var resource = PerAccountResourcePrefix + account.ToLowerInvariant();
            // The list is read before any removal, so the vault is not modified while it is being
            // enumerated.
            entries = vault.FindAllByResource(resource).ToList();
        }
        catch (Exception ex) when (IsVaultAbsentOrUnavailable(ex))
        {
            // Absence or unavailability means there is nothing to delete, and nothing is counted.
            Log.Debug("[CredentialStorage] 볼트에 지울 항목 없음 kind={Kind}", ex.GetType().Name);
            return;
        }
        catch (Exception ex)
        {
            tally.Fail(ex);
            return;
        }

        foreach (var e in entries)
        {
            try
            {
                vault.Remove(e.Resource!, e.UserName);
                tally.Ok();
            }
            catch (Exception ex)
            {
                tally.Fail(ex);
            }
        }
    }

    /// <summary>OS 저장소가 없거나 쓸 수 없는 경계, 또는 항목 없음의 모양.</summary>
    private static bool IsVaultAbsentOrUnavailable(Exception ex)
    {
        // An InvalidOperationException counts as unavailable only while SecretVault.IsAvailable is
        // false; otherwise it is treated as a real failure.
        return ex is SecretNotFoundException || ex.HResult == ElementNotFoundHResult || ex is PlatformNotSupportedException
               || (ex is InvalidOperationException && !SecretVault.IsAvailable);
    }

    // "항목이 하나도 없다" 와 "저장소를 못 읽었다" 를 호출부가 가를 수 있게 돌려준다.
    private static IEnumerable<VaultEntry> SafeRetrieveAllOfVault(ISecretVault vault, out bool enumerated)
    {
        try
        {
            var all = vault.RetrieveAll();
            // enumerated is false only when RetrieveAll itself throws; the caller then cannot tell
            // "no entries" from "unreadable".
            enumerated = true;
            return all;
        }
        catch (Exception ex)
        {
            enumerated = false;
            Log.Warning(ex, "[CredentialStorage] 자격 증명 열거 실패 — prefix sweep 이 아무것도 못 지운다");
            return [];
        }
    }

    private void SaveDpapi(string email, string prefix, byte[] data)
    {
        var path = DpapiPath(email, prefix);
        // Data is protected before the directory is created, so a protection failure leaves the
        // file system untouched.
        var encrypted = _secrets.Protect(data);
        Directory.CreateDirectory(_paths.SecretsDir);
        // Atomic — 전원 차단/충돌로 인한 파일 절단 방지.
        AtomicFile.WriteAllBytes(path, encrypted);
    }

    private byte[]? LoadDpapi(string email, string prefix)
    {
        TryLoadDpapi(email, prefix, out var data);
        return data;
    }

    /// <summary>파일이 **없는** 것과 **풀지 못한** 것을 가른다.</summary>
    private bool TryLoadDpapi(string email, string prefix, out byte[]? data)
    {
        data = null;
        var path = DpapiPath(email, prefix);
        // A missing file is a success with null data, which callers read as "not stored".
        if (!File.Exists(path)) return true;

        try
        {
            var encrypted = File.ReadAllBytes(path);
            if (!_secrets.TryUnprotect(encrypted, out data))
            {
                Log.Warning("Secret unprotect failed for {Email}/{Prefix}", email, prefix);
                // Notifying the sensor is wrapped so that its own failure cannot change the false
                // result.
                try { KeychainSensor.Shared.NotifyFailed(new CryptographicException("unprotect failed"), null); } catch { }
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "DPAPI unprotect failed for {Email}/{Prefix}", email, prefix);
            try { KeychainSensor.Shared.NotifyFailed(ex, null); } catch { }
            return false;
        }
    }

    private void DeleteDpapi(string email, string prefix, RemovalTally tally)
    {
        try
        {
            var path = DpapiPath(email, prefix);
            // A missing file returns without counting, so deleting twice stays Ok.
            if (!File.Exists(path)) return;

            File.Delete(path);
            tally.Ok();
        }
        // 폐기 결과(CredentialRemoval)에 남긴다.
        catch (Exception ex)
        {
            tally.Fail(ex);
        }
    }

    /// <summary>
    /// The email is lowercased, hashed with SHA-256 and hex-encoded to 64 uppercase characters, of
    /// which the first 16 are kept; case variants of an email therefore map to the same file, for
    /// example "{16 hex}__secret.bin".
    /// </summary>
    private string DpapiPath(string email, string prefix)
    {
        // 파일 이름으로 사용자 계정을 식별할 수 없게 주소를 해시화한다.
        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant()))
        )
        [..16];
        // RemoveAllLanreraCredentials matches these files by the *.bin pattern, so the extension
        // must stay.
        return Path.Combine(_paths.SecretsDir, $"{hash}__{prefix}.bin");
    }

    /// <summary>옛 꼴의 주소 목록 파일 경로.</summary>
    private string IndexPath => Path.Combine(_paths.SecretsDir, "index.txt");

    /// <summary>옛 꼴의 목록 파일을 치운다. 멱등 — 다시 불러도 무해.</summary>
    private void PurgeLegacyIndex()
    {
        try
        {
            if (!File.Exists(IndexPath)) return;

            File.Delete(IndexPath);

            // Left logs whether the file still exists after the delete call.
            Log.Information(
                "[CredentialStorage] 옛 꼴 index.txt 지움 — 남은 옛 꼴 0건 left={Left}",
                File.Exists(IndexPath)
            );
        }
        catch (Exception ex)
        {
            // The failure is only logged; the next construction calls this again.
            Log.Warning(
                "[CredentialStorage] 옛 꼴 index.txt 못 지움 — 다음 시작에 다시 code={Code}",
                ex.GetType().Name
            );
        }
    }

    /// <summary>저장 전 그 계정의 기존 항목을 찾는다 — 못 찾으면 빈 목록.</summary>
    private static IEnumerable<VaultEntry> SafeRetrieveAll(ISecretVault vault, string resource)
    {
        // A not-found or unavailable failure returns an empty list silently; any other failure is
        // logged at debug level first.
        try { return vault.FindAllByResource(resource); }
        catch (Exception ex)
        {
            if (!IsVaultAbsentOrUnavailable(ex))
            {
                Log.Debug(
                    "[CredentialStorage] 저장 전 기존 항목 열거 실패 kind={Kind} — 덮어쓰기 정리 없이 저장 시도",
                    ex.GetType().Name
                );
            }

            return [];
        }
    }

    /// <summary>
    /// Every Ok or Fail call adds one to the total, so Total always equals Removed plus Failed;
    /// only the type name of the first failure is kept.
    /// </summary>
    private sealed class RemovalTally
    {
        private int _removed;
        private int _total;
        private int _failed;
        private string? _firstKind;

        public void Ok()
        {
            _total++;
            _removed++;
        }

        public void Fail(Exception ex)
        {
            _total++;
            _failed++;
            _firstKind ??= ex.GetType().Name;
        }

        /// <summary>
        /// Each read builds a new value from the current counts.
        /// </summary>
        public CredentialRemoval Result => new(_removed, _total, _failed, _firstKind);

        /// <summary>
        /// The account is written through LogPrivacy.Pseudonym rather than as given.
        /// </summary>
        public void WarnIfFailed(string slot, string? account)
        {
            if (_failed == 0) return;

            Log.Warning(
                "[CredentialStorage] 비밀 폐기 {Removed}/{Total} · 실패 {Failed}(첫 kind={Kind}) slot={Slot} account={Account} — OS 저장소에 남았을 수 있다",
                _removed, _total, _failed, _firstKind ?? "?", slot, LogPrivacy.Pseudonym(account)
            );
        }
    }
}

/// <summary>폐기의 전체 결과.</summary>
public readonly record struct CredentialRemoval(int Removed, int Total, int Failed, string? FirstFailKind)
{
    /// <summary>전부 지웠는가. 막힌 곳이 하나라도 있으면 폐기는 도달 못 한 것이다.</summary>
    public bool Ok => Failed == 0;

    /// <summary>
    /// Counts are added field by field, and this side's first failure kind wins; for example
    /// (2,3,1,"IOException") plus (0,1,1,"X") gives (2,4,2,"IOException").
    /// </summary>
    public CredentialRemoval Plus(CredentialRemoval other) =>
        new(Removed + other.Removed, Total + other.Total, Failed + other.Failed, FirstFailKind ?? other.FirstFailKind);
}

/// <summary>OAuth 토큰 번들 — DPAPI 보호 후 저장.</summary>
public sealed record TokenBundle(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    string Provider,
    string Email,
    string? IdToken = null
);

/// <summary>자격 증명 갱신 실패/복구 상태 모니터.</summary>
public sealed class CredentialHealthMonitor : ICredentialHealthMonitor
{
    private readonly EventBus _bus;

    public CredentialHealthMonitor(EventBus bus)
    {
        _bus = bus;
    }

    /// <summary>
    /// One flag covers all emails, so recovering any one email clears a failure recorded for
    /// another.
    /// </summary>
    public bool HasUnrecoveredError { get; private set; }

    public void MarkFailure(string email, Exception error)
    {
        // A failure only sets the flag and logs; no event is published for it.
        HasUnrecoveredError = true;
        Log.Warning(error, "Credential failure for {Email}", email);
    }

    public void MarkRecovered(string email)
    {
        HasUnrecoveredError = false;
        // The recovery event is published on every call, even when no failure was recorded.
        _bus.Publish(new CredentialRecovered(email));
    }
}
