/*
 * Sends the current state of one organization to the server's sync endpoint and pulls the
 * confirmed organizations back. The create, delete and current-state pushes all end in PostAsync.
 * PostAsync builds a JSON body with snake_case keys, logs masked details, and returns the
 * ApiClient's success flag. SyncCurrentStateAsync first rereads the organization, its memberships
 * and its card meta from NetworkCanvasStore for the account, then posts them. Failures come back
 * as false or null and leave local data untouched; the injected ApiClient is the only state the
 * methods share.
 */
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Models.NetworkCanvas;
using Serilog;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// NC 조직 확정본 — 서버 미러 송신기.
///
/// origin=manual 조직이 생기/바뀌/사라질 때 이 서버로 "현재 상태" 한 건을 보낸다.
/// 생성 = 업서트(같은 id 재송신 = 최신본), 변경 = 같은 곳으로 재송신, 삭제 = 빈 회원 목록과 삭제 이벤트.
///
/// 보내는 곳: `POST /api/network/sync_organization`.
/// 본문: `{org_id, name, description?, member_emails[], origin, event:{type, detail{}}, domain?, 카드 메타}`.
///
/// 실패(네트워크·HTTP 오류 등) = 로컬 저장/삭제는 이미 끝난 상태 — 되돌리지 않고 false 만 돌려준다(로컬이 정답).
/// </summary>
public sealed class ConfirmedOrgSync
{
    /// <summary>
    /// The only dependency; both the GET in PullAsync and the POST in PostAsync go through it.
    /// </summary>
    private readonly ApiClient _api;

    public ConfirmedOrgSync(ApiClient api) => _api = api;

    /// <summary>
    /// Member emails go out exactly as given, with no dedupe. Origin defaults to "manual" but a
    /// caller can override it, and meta and domain stay null unless passed.
    /// </summary>
    public Task<bool> PushCreatedAsync(string orgId, string name, string description, IReadOnlyList<string> memberEmails, string origin = "manual", CancellationToken ct = default, OrganizationMeta? meta = null, string? domain = null)
        => PostAsync(orgId, name, description, memberEmails, origin, ConfirmedOrgIntentEvent.Created(name, description), ct, meta, domain);

    /// <summary>
    /// 서버 → 클라 내려받기 — <c>GET /api/network/confirmed_organizations</c>. 실패/응답 없음 =
    /// null(로컬 불변 — 이번 수렴만 건너뜀). 성공 = 본문 → <see cref="ConfirmedOrgPullResult"/>.
    /// </summary>
    public async Task<ConfirmedOrgPullResult?> PullAsync(CancellationToken ct = default)
    {
        // The try covers both the GET and the count log, so any exception becomes a null result
        // and the caller skips this round.
        try
        {
            var result = await _api.GetJsonAsync<ConfirmedOrgPullResult>(
                "/api/network/confirmed_organizations", ct);
            // A null body from GetJsonAsync counts as no answer; the reason is logged by the GET
            // itself just before this.
            if (result is null)
            {
                Log.Warning("[ConfirmedOrgSync] 내려받기 답을 못 받음(사유는 바로 앞 GET 줄) — 이번 수렴 건너뜀(로컬 불변)");
                return null;
            }
            // A missing Organizations or Tombstones list logs as 0, and the result is returned
            // unchanged.
            Log.Information("[ConfirmedOrgSync] 내려받기 — 조직 {Orgs}건 · tombstone {Tombs}건",
                result.Organizations?.Count ?? 0, result.Tombstones?.Count ?? 0);
            return result;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[ConfirmedOrgSync] 내려받기 실패 — 이번 수렴 건너뜀(로컬 불변)");
            return null;
        }
    }

    /// <summary>
    /// A delete sends a null description, an empty member list and a fixed "manual" origin with no
    /// meta or domain, so every card field serializes as null.
    /// </summary>
    public Task<bool> PushDeletedAsync(string orgId, string name, CancellationToken ct = default)
        => PostAsync(orgId, name, null, Array.Empty<string>(), "manual", ConfirmedOrgIntentEvent.Deleted(name), ct);

    /// <summary>
    /// 캔버스 카드 조작 결과를 서버의 현재 상태로 보낸다. 로컬 저장소에서 같은 org id 의
    /// 조직·회원·메타를 다시 읽어 송신한다.
    /// </summary>
    public async Task<bool> SyncCurrentStateAsync(NetworkCanvasStore store, string accountEmail, string orgId, ConfirmedOrgIntentEvent @event, CancellationToken ct = default)
    {
        // Returns false before any store read; PostAsync repeats this check for the direct push
        // callers.
        if (string.IsNullOrEmpty(orgId))
        {
            Log.Debug("[ConfirmedOrgSync] 현재 상태 동기화 건너뜀 — org id 없음 event={Event}", @event.Type);
            return false;
        }
        try
        {
            var orgs = await store.ListOrganizationsAsync(accountEmail, ct);
            // Compares the id's string form to orgId with ordinal, case-sensitive equality, unlike
            // the meta lookup below, which ignores case.
            var org = orgs.FirstOrDefault(o => o.Id.ToString() == orgId);
            if (org is null)
            {
                Log.Warning("[ConfirmedOrgSync] 현재 상태 동기화 건너뜀 — 조직 없음 org={Org} event={Event}", orgId, @event.Type);
                return false;
            }

            var memberships = await store.ListMembershipsAsync(accountEmail, ct);
            var members = memberships
                .Where(m => m.OrganizationId.ToString() == orgId && m.Contact is not null)
                .Select(m => m.Contact!.PrimaryEmail)
                .Where(e => !string.IsNullOrEmpty(e))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // 로컬 메타(설명·위치·크기)를 실어 보낸다. org id 로 찾는다.
            var meta = (await store.LoadOrganizationMetaAsync(accountEmail, ct))
                .FirstOrDefault(m => string.Equals(m.Id, orgId, StringComparison.OrdinalIgnoreCase));
            // 도메인도 로컬 org row 에서 함께 보낸다.
            return await PostAsync(orgId, org.Name, meta?.DescriptionText, members, "manual", @event, ct, meta, org.Domain);
        }
        catch (Exception ex)
        {
            // Also catches exceptions thrown by the post itself, since the awaited PostAsync has
            // no try of its own.
            Log.Warning(ex, "[ConfirmedOrgSync] 현재 상태 읽기 실패 — sync skip (event={Event})", @event.Type);
            return false;
        }
    }

    /// <summary>
    /// Serialized by System.Text.Json under the JsonPropertyName keys. Card fields default to null,
    /// so posts without meta still send those keys.
    /// </summary>
    private sealed record SyncOrganizationBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("org_id")] string OrgId,
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("description")] string? Description,
        [property: System.Text.Json.Serialization.JsonPropertyName("member_emails")] List<string> MemberEmails,
        [property: System.Text.Json.Serialization.JsonPropertyName("origin")] string Origin,
        [property: System.Text.Json.Serialization.JsonPropertyName("event")] SyncOrganizationBody.EventBody Event,
        // 카드 업종 도메인(nullable).
        [property: System.Text.Json.Serialization.JsonPropertyName("domain")] string? Domain = null,
        // 카드 메타 — 로컬 OrganizationMeta(위치 포함)를 함께 보낸다. 로컬 비움(null) = null 로 보낸다.
        [property: System.Text.Json.Serialization.JsonPropertyName("position_x")] double? PositionX = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("position_y")] double? PositionY = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("width")] double? Width = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("height")] double? Height = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("color_hex")] string? ColorHex = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("categorization_reason")] string? CategorizationReason = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("summary_member_hash")] string? SummaryMemberHash = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("client_updated_at")] string? ClientUpdatedAt = null
    )
    {
        // Detail holds its own Dictionary, copied from the event when the body is built.
        public sealed record EventBody(
            [property: System.Text.Json.Serialization.JsonPropertyName("type")] string Type,
            [property: System.Text.Json.Serialization.JsonPropertyName("detail")] Dictionary<string, string> Detail
        );
    }

    /// <summary>
    /// Returns null for null input. Utc values are kept, Local values are converted, and
    /// Unspecified values are relabelled as UTC without any shift.
    /// </summary>
    private static string? IsoUtc(DateTime? t)
    {
        if (t is null) return null;
        var u = t.Value.Kind == DateTimeKind.Utc ? t.Value
              : t.Value.Kind == DateTimeKind.Local ? t.Value.ToUniversalTime()
              : DateTime.SpecifyKind(t.Value, DateTimeKind.Utc);
        // Seven fractional digits with a literal "+00:00" offset; for example, a Local 09:30 on a
        // UTC+9 machine is written as 00:30:00.0000000+00:00.
        return u.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'+00:00'", System.Globalization.CultureInfo.InvariantCulture);
    }

    private async Task<bool> PostAsync(string orgId, string name, string? description, IReadOnlyList<string> memberEmails, string origin, ConfirmedOrgIntentEvent @event, CancellationToken ct, OrganizationMeta? meta = null, string? domain = null)
    {
        if (string.IsNullOrEmpty(orgId))
        {
            Log.Debug("[ConfirmedOrgSync] 미러 송신 건너뜀 — org id 없음 event={Event}", @event.Type);
            return false;
        }

        // memberEmails and the event detail are copied into new collections, so later changes to
        // the caller's lists do not reach the body.
        var body = new SyncOrganizationBody(
            orgId,
            name,
            description,
            memberEmails.ToList(),
            origin,
            new SyncOrganizationBody.EventBody(@event.Type, @event.Detail.ToDictionary(kv => kv.Key, kv => kv.Value)),
            domain,
            meta?.PositionX,
            meta?.PositionY,
            meta?.Width,
            meta?.Height,
            meta?.ColorHex,
            meta?.CategorizationReason,
            meta?.SummaryMemberHash,
            IsoUtc(meta?.UpdatedAt));
        // Only the first 8 characters of the id are logged; a shorter id is logged whole.
        var orgShort = orgId.Length >= 8 ? orgId[..8] : orgId;
        // 조직명·이메일은 마스킹해서 로그에 남긴다.
        Log.Debug("[ConfirmedOrgSync] 미러 송신 시작 org={Org} name={Name} event={Event} origin={Origin} members={Count} [{Members}] meta={HasMeta}", orgShort, OrgNameForLog(name), @event.Type, origin, memberEmails?.Count ?? 0, MaskFirst5ForLog(memberEmails), meta is not null);
        // Returns the client's flag unchanged. This method has no try, so an exception here
        // reaches PushCreatedAsync or PushDeletedAsync callers directly.
        var ok = await _api.PostJsonAsync("/api/network/sync_organization", body, ct);
        Log.Debug("[ConfirmedOrgSync] 미러 송신 {Result} org={Org} event={Event}", ok ? "성공" : "실패", orgShort, @event.Type);
        return ok;
    }

    /// <summary>
    /// Joins at most 5 emails and masks them as one string, then appends the remaining count: 7
    /// emails give 5 masked plus " …+2". Null or empty input gives "".
    /// </summary>
    private static string MaskFirst5ForLog(IReadOnlyList<string>? emails)
    {
        try
        {
            if (emails is null || emails.Count == 0) return "";
            return Lanrera.Windows.ViewModels.LogPrivacy.MaskEmails(string.Join(", ", emails.Take(5))) + (emails.Count > 5 ? $" …+{emails.Count - 5}" : "");
        }
        catch { return "(마스킹 실패)"; }
    }

    private static string OrgNameForLog(string name)
    {
        // Logs a pseudonym followed by the name's shape in parentheses; if either call throws, "?"
        // is logged instead.
        try { return Lanrera.Windows.ViewModels.LogPrivacy.Pseudonym(name) + "(" + Lanrera.Windows.ViewModels.LogPrivacy.Shape(name) + ")"; }
        catch { return "?"; }
    }
}
