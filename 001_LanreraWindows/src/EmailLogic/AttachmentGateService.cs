using System.Collections.Concurrent;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Serilog;

namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// 첨부 게이트의 유일한 조립처. 검증 규칙은 정적 함수, 계정별 provider와
/// 드라이브 토큰은 여기서만 질의합니다 — 호출부는 Peek로 최신 원장값을 꺼내 씁니다.
/// </summary>
public sealed class AttachmentGateService
{
    private readonly UserManager _users;
    private readonly AccessTokenManager? _tokens;
    private readonly IDriveUploadService? _drive;
    private readonly OneDriveUploadService? _oneDrive;
    private readonly ConcurrentDictionary<string, string?> _providers =
        new(StringComparer.OrdinalIgnoreCase);

    public AttachmentGateService(
        UserManager users,
        AccessTokenManager? tokens = null,
        IDriveUploadService? drive = null,
        OneDriveUploadService? oneDrive = null)
    {
        _users = users;
        _tokens = tokens;
        _drive = drive;
        _oneDrive = oneDrive;
    }

    /// <summary>Outlook/Microsoft는 Microsoft Graph sendMail 대상입니다.</summary>
    public static bool IsGraphProvider(string? provider)
    {
        // Case and surrounding spaces are ignored; null counts as not Graph.
        var p = (provider ?? string.Empty).Trim().ToLowerInvariant();
        return p is "outlook" or "microsoft";
    }

    /// <summary>한 파일/합계/드롭 판정이 모두 같은 게이트를 쓰도록 최신 provider를 붙입니다.</summary>
    public AttachmentGate Peek(string accountEmail)
    {
        // The address is normalised the same way as in ResolveAsync so the provider cache keys
        // match.
        var account = (accountEmail ?? string.Empty).Trim().ToLowerInvariant();
        if (account.Length == 0)
            return AttachmentGate.Default;

        // Synchronous: it uses the provider cached by ResolveAsync, otherwise a guess from the
        // domain, and checks scopes through the token manager without any IO.
        var provider = _providers.TryGetValue(account, out var cached)
            ? cached
            : MailProviderPolicy.DetectProviderFromDomain(account);
        var graph = IsGraphProvider(provider);
        // SC-12 audit: 각 routed 계정의 현재 토큰 형태와 능력 매트릭스로만 분기한다.
        var hasDrive = !graph && _drive is not null && _tokens?.HasDriveScope(account) == true;
        var hasOneDrive = graph && _oneDrive is not null && _tokens?.HasOneDriveScope(account) == true;
        return new AttachmentGate(graph, hasDrive, hasOneDrive);
    }

    /// <summary>
    /// 거부가 뜰 첨부에만 권한 제안을 제안합니다(SE7-4) — 모든 판단은 여기서.
    /// </summary>
    public bool ShouldAskFilesPermission(string accountEmail, AttachmentGate gate, long rawSize)
        => (gate.IsGraphAccount ? _oneDrive is not null : _drive is not null)
           && AttachmentSizePolicy.OffloadWouldFit(gate, rawSize)
           && FeaturePermissionGate.Shared.StateOf(accountEmail, AccountFeature.Files)
              != FeaturePermissionState.Granted;

    /// <summary>
    /// 확인창 직전 재검사용 — IO 비용이 있으니 열릴 때 한 번 쓰시면 됩니다.
    /// provider가 없으면 도메인으로 추정합니다.
    /// </summary>
    public async Task<AttachmentGate> ResolveAsync(
        string accountEmail, CancellationToken ct = default)
    {
        var account = (accountEmail ?? string.Empty).Trim().ToLowerInvariant();
        if (account.Length == 0)
            return AttachmentGate.Default;

        try
        {
            var provider = _users is null
                ? null
                : (await _users.GetAsync(account, ct).ConfigureAwait(false))?.Provider;
            // Only a non-blank provider is cached, so a blank one never overwrites a value already
            // known.
            if (!string.IsNullOrWhiteSpace(provider))
                _providers[account] = provider;

            var graph = IsGraphProvider(string.IsNullOrWhiteSpace(provider)
                ? MailProviderPolicy.DetectProviderFromDomain(account)
                : provider);
            var hasDrive = !graph && _drive is not null
                && await _drive.HasDriveScopeAsync(account, ct).ConfigureAwait(false);
            var hasOneDrive = graph && _oneDrive is not null
                && await _oneDrive.HasDriveScopeAsync(account, ct).ConfigureAwait(false);
            return new AttachmentGate(graph, hasDrive, hasOneDrive);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(
                "[AttachmentGate] 게이트 조회 실패 — 지금 아는 것으로 reason=gate_lookup_failed error={Error}",
                ex.GetType().Name);
            return Peek(account);
        }
    }
}
