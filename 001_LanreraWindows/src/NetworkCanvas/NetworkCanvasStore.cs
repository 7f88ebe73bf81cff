using System.Text.Json;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.WorkflowEngine.Core;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 연락처 지도의 저장소 — 계정 메일 저장소의 연락처·조직·멤버십 표와, 조직 카드 메타(설명·위치·크기·색·요약 해시)·
/// 연락처 위치·아직 연락처가 없는 멤버를 담은 작업 공간 상태(NetworkWorkspaces.StateJson).
/// 손으로 만든 조직(origin=manual)의 생성·삭제는 서버 미러(<see cref="ConfirmedOrgSync"/>)에도 알린다.
/// </summary>
public sealed class NetworkCanvasStore
{
    /// <summary>조직 카드 색 — 새 조직은 이 순서로 돌려 쓴다.</summary>
    public static readonly IReadOnlyList<string> OrgPalette = new[]
    {
        "#5B8FF9", "#5AD8A6", "#945FB9", "#F6903D", "#E8684A", "#6DC8EC", "#FF9D4D", "#269A99",
        "#FF99C3", "#9270CA", "#5D7092", "#F6BD16",
    };

    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading. Any StateJson already stored
    /// must keep this shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly PersistenceController _persistence;
    private readonly ConfirmedOrgSync? _sync;
    /// <summary>
    /// This serialises MutateStateAsync within this instance only. It does not cover other store
    /// instances or processes, and LoadStateAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public NetworkCanvasStore(PersistenceController persistence, ConfirmedOrgSync? sync = null)
    {
        _persistence = persistence;
        _sync = sync;
    }

    /// <summary>조직이 바뀌면(만들기·지우기·이름·멤버·내려받기) 계정 주소와 함께 알린다.</summary>
    public event Action<string>? OrganizationsChanged;

    /// <summary>이름 바꾸기 결과. Renamed 는 Ok 와 같다.</summary>
    public enum OrgRenameResult
    {
        Ok = 0,
        /// <summary>
        /// Renamed has the same value as Ok, so a switch cannot list both as separate case labels.
        /// </summary>
        Renamed = Ok,
        DuplicateName,
        NotFound,
    }

    /// <summary>멤버 추가 결과 — 저장됐는지, 새로 넣은 주소, 연락처가 없어 나중에 잇는 주소, 이미 멤버였던 수.</summary>
    public sealed record MemberAddResult(bool Saved, IReadOnlyList<string> Added, IReadOnlyList<string> Missing, int AlreadyMembers)
    {
        /// <summary>주소마다 이 계정의 연락처에 이어졌는지(나중에 이을 주소가 없는지).</summary>
        public bool AllLinked => Missing.Count == 0;
    }

    /// <summary>만든 조직 — ID(문자열), 이름, 멤버 주소.</summary>
    public sealed record CreatedOrganization(string Id, string Name, IReadOnlyList<string> MemberEmails);

    /// <summary>조직 전부 지우기 결과 — 로컬에서 지운 수와, 서버에도 모두 알렸는지.</summary>
    public sealed record PurgeResult(int LocalDeleted, int ServerPending)
    {
        /// <summary>
        /// False means at least one deletion has not reached the server.
        /// </summary>
        public bool CleanlyPurged => ServerPending == 0;

        public override string ToString() => $"local={LocalDeleted} serverPending={ServerPending}";
    }

    /// <summary>주소 정규화 — 앞뒤 공백을 빼고 소문자로.</summary>
    public static string NormalizeEmail(string email) => (email ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>조직 이름 비교 키 — 공백을 모두 빼고 대소문자를 무시한다.</summary>
    public static string OrgNameKey(string? name)
        => new string((name ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

    // ── 읽기 ─────────────────────────────────────────────────

    public async Task<IReadOnlyList<NetworkContactEntity>> ListContactsAsync(string account, CancellationToken ct = default)
    {
        await using var ctx = Open(account);
        // The filter uses the normalised account, the same form every write stores in
        // AccountEmail.
        return await ctx.NetworkContacts.AsNoTracking()
            .Where(c => c.AccountEmail == Norm(account))
            .Include(c => c.Metrics)
            .Include(c => c.Aliases)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<NetworkOrganizationEntity>> ListOrganizationsAsync(string account, CancellationToken ct = default)
    {
        await using var ctx = Open(account);
        return await ctx.NetworkOrganizations.AsNoTracking()
            .Where(o => o.AccountEmail == Norm(account))
            .OrderBy(o => o.CreatedAt)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<NetworkOrganizationMembershipEntity>> ListMembershipsAsync(string account, CancellationToken ct = default)
    {
        await using var ctx = Open(account);
        var acct = Norm(account);
        // A membership is kept only when its organization belongs to this account.
        return await ctx.NetworkOrganizationMemberships.AsNoTracking()
            .Include(m => m.Contact)
            .Include(m => m.Organization)
            .Where(m => ctx.NetworkOrganizations.Any(o => o.Id == m.OrganizationId && o.AccountEmail == acct))
            .ToListAsync(ct);
    }

    /// <summary>조직 카드 메타 — 조직마다 하나(메타가 비어 있어도 이름과 ID 는 있다).</summary>
    public async Task<List<OrganizationMeta>> LoadOrganizationMetaAsync(string account, CancellationToken ct = default)
    {
        var orgs = await ListOrganizationsAsync(account, ct).ConfigureAwait(false);
        var state = await LoadStateAsync(account, ct).ConfigureAwait(false);
        // One entry per organization row. State entries for organizations that no longer exist are
        // never returned. A missing entry yields null metadata.
        return orgs.Select(o =>
        {
            var id = o.Id.ToString();
            state.Orgs.TryGetValue(id, out var m);
            return new OrganizationMeta
            {
                Id = id,
                Name = o.Name,
                DescriptionText = m?.Description,
                PositionX = m?.X,
                PositionY = m?.Y,
                Width = m?.Width,
                Height = m?.Height,
                ColorHex = m?.ColorHex,
                CategorizationReason = m?.CategorizationReason,
                SummaryMemberHash = m?.SummaryMemberHash,
                UpdatedAt = o.UpdatedAt,
            };
        }).ToList();
    }

    /// <summary>저장된 연락처 위치(주소 → 좌표).</summary>
    public async Task<Dictionary<string, PointD>> LoadContactPositionsAsync(string account, CancellationToken ct = default)
    {
        var state = await LoadStateAsync(account, ct).ConfigureAwait(false);
        // Each stored value is [x, y], as SaveLayoutAsync writes it.
        return state.Positions.ToDictionary(kv => kv.Key, kv => new PointD(kv.Value[0], kv.Value[1]), StringComparer.OrdinalIgnoreCase);
    }

    public Task SaveLayoutAsync(string account, IReadOnlyDictionary<string, PointD> positions, CancellationToken ct = default)
        => MutateStateAsync(account, s =>
        {
            // This replaces all saved positions at once. Blank keys are dropped and keys are
            // normalised. Two keys that normalise to the same address make ToDictionary throw.
            s.Positions = positions
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Key))
                .ToDictionary(kv => NormalizeEmail(kv.Key), kv => new[] { kv.Value.X, kv.Value.Y }, StringComparer.OrdinalIgnoreCase);
        }, ct);

    public async Task<string?> FetchOrganizationSummaryHashAsync(string account, string orgId, CancellationToken ct = default)
        => (await LoadStateAsync(account, ct).ConfigureAwait(false)).Orgs.TryGetValue(orgId, out var m) ? m.SummaryMemberHash : null;

    /// <summary>요약 설명과, 요약할 때의 멤버 키를 함께 남긴다.</summary>
    public async Task StoreOrganizationSummaryAsync(string account, string orgId, string description, string memberHash, CancellationToken ct = default)
    {
        // Local state is written first. The server sync after it only logs on failure, so the
        // local summary stays either way.
        await MutateStateAsync(account, s =>
        {
            var m = s.Meta(orgId);
            m.Description = description;
            m.SummaryMemberHash = memberHash;
        }, ct).ConfigureAwait(false);
        await SyncAsync(account, orgId, ConfirmedOrgIntentEvent.Summarized(), ct).ConfigureAwait(false);
    }

    // ── 조직 만들기·지우기·바꾸기 ─────────────────────────────

    /// <summary>
    /// 조직을 만든다 — 색을 안 주면 팔레트에서 다음 색. 연락처가 있는 주소는 멤버로 잇고, 없는 주소는 나중에 잇도록 남긴다.
    /// 같은 이름(<see cref="OrgNameKey"/>)의 조직이 이미 있으면 그 조직에 멤버를 더한다.
    /// </summary>
    public async Task<CreatedOrganization?> CreateOrganizationAsync(string account, string name, IReadOnlyList<string> memberEmails,
        string? description = null, string? categorizationReason = null, string? colorHex = null,
        CancellationToken ct = default, string origin = "manual")
    {
        var acct = Norm(account);
        var trimmed = (name ?? string.Empty).Trim();
        // An empty account or a blank name writes nothing and returns null.
        if (acct.Length == 0 || trimmed.Length == 0) return null;

        Guid orgId;
        await using (var ctx = Open(account))
        {
            // OrgNameKey is a C# method, so the account's organizations are loaded first and
            // compared in memory. "Acme Corp" and "acmecorp" count as the same name.
            var existing = (await ctx.NetworkOrganizations.Where(o => o.AccountEmail == acct).ToListAsync(ct).ConfigureAwait(false))
                .FirstOrDefault(o => OrgNameKey(o.Name) == OrgNameKey(trimmed));
            if (existing != null)
            {
                // Reusing an existing organization keeps its stored name and does not assign a
                // palette color.
                orgId = existing.Id;
            }
            else
            {
                // This count is taken before the insert, so it is the new organization's palette
                // index. With 13 existing organizations the index is 13 % 12 = 1, giving
                // "#5AD8A6".
                var count = await ctx.NetworkOrganizations.CountAsync(o => o.AccountEmail == acct, ct).ConfigureAwait(false);
                var org = new NetworkOrganizationEntity { AccountEmail = acct, Name = trimmed, Domain = DomainOf(memberEmails) };
                ctx.NetworkOrganizations.Add(org);
                // orgId is read after saving, so it matches the stored row.
                await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
                orgId = org.Id;
                // A color passed in by the caller always wins over the palette.
                colorHex ??= OrgPalette[count % OrgPalette.Count];
            }
        }

        var id = orgId.ToString();
        // A blank description or reason leaves existing metadata alone. This matters when the name
        // matched an existing organization.
        await MutateStateAsync(account, s =>
        {
            var m = s.Meta(id);
            if (!string.IsNullOrWhiteSpace(description)) m.Description = description;
            if (!string.IsNullOrWhiteSpace(categorizationReason)) m.CategorizationReason = categorizationReason;
            if (colorHex != null) m.ColorHex = colorHex;
        }, ct).ConfigureAwait(false);

        // notify: false keeps the inner call from sending MemberAdded and raising the event. This
        // method sends Created and raises the event once itself.
        var added = await AddMembersDetailedAsync(account, id, memberEmails, ct, notify: false).ConfigureAwait(false);
        Log.Information("[NetworkCanvasStore] 조직 만듦 org={Org} 멤버 {Added} · 나중에 이음 {Missing} origin={Origin}",
            id, added.Added.Count, added.Missing.Count, origin);
        // Only manual and full_accepted organizations are mirrored to the server. Other origins
        // stay local.
        if (string.Equals(origin, "manual", StringComparison.Ordinal) || string.Equals(origin, "full_accepted", StringComparison.Ordinal))
            await SyncAsync(account, id, ConfirmedOrgIntentEvent.Created(trimmed, description ?? string.Empty), ct).ConfigureAwait(false);
        OrganizationsChanged?.Invoke(acct);
        // This lists the requested addresses in normalised form, including ones left pending
        // because they had no contact.
        return new CreatedOrganization(id, trimmed, memberEmails.Select(NormalizeEmail).Where(e => e.Length > 0).Distinct().ToList());
    }

    public async Task<OrgRenameResult> RenameOrganizationAsync(string account, string orgId, string newName, CancellationToken ct = default)
    {
        var acct = Norm(account);
        var trimmed = (newName ?? string.Empty).Trim();
        // A malformed ID and a blank name both report NotFound.
        if (!Guid.TryParse(orgId, out var id) || trimmed.Length == 0) return OrgRenameResult.NotFound;
        string old;
        await using (var ctx = Open(account))
        {
            var orgs = await ctx.NetworkOrganizations.Where(o => o.AccountEmail == acct).ToListAsync(ct).ConfigureAwait(false);
            var org = orgs.FirstOrDefault(o => o.Id == id);
            if (org == null) return OrgRenameResult.NotFound;
            // The organization itself is excluded from the check, so changing only case or spacing
            // ("Acme" to "ACME") is allowed.
            if (orgs.Any(o => o.Id != id && OrgNameKey(o.Name) == OrgNameKey(trimmed))) return OrgRenameResult.DuplicateName;
            old = org.Name;
            org.Name = trimmed;
            org.UpdatedAt = DateTime.UtcNow;
            await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        // The sync runs only after the local rename is committed, and it carries both the old and
        // new names.
        await SyncAsync(account, orgId, ConfirmedOrgIntentEvent.Renamed(old, trimmed), ct).ConfigureAwait(false);
        OrganizationsChanged?.Invoke(acct);
        return OrgRenameResult.Ok;
    }

    public async Task UpdateOrganizationColorAsync(string account, string orgId, string? colorHex, CancellationToken ct = default)
    {
        // A null color clears it. Position and size changes below are never synced; only color
        // changes are.
        await MutateStateAsync(account, s => s.Meta(orgId).ColorHex = colorHex, ct).ConfigureAwait(false);
        await SyncAsync(account, orgId, ConfirmedOrgIntentEvent.DisplayChanged(), ct).ConfigureAwait(false);
    }

    public Task UpdateOrganizationPositionAsync(string account, string orgId, PointD? position, CancellationToken ct = default)
        => MutateStateAsync(account, s =>
        {
            var m = s.Meta(orgId);
            // A null position clears both coordinates.
            m.X = position?.X;
            m.Y = position?.Y;
        }, ct);

    public Task UpdateOrganizationSizeAsync(string account, string orgId, SizeD? size, CancellationToken ct = default)
        => MutateStateAsync(account, s =>
        {
            var m = s.Meta(orgId);
            m.Width = size?.Width;
            m.Height = size?.Height;
        }, ct);

    /// <summary>조직을 지운다(멤버십 포함). 서버에 알리지 못하면 다음 로그인에 다시 알리도록 남긴다. 서버까지 알렸으면 true.</summary>
    public async Task<bool> DeleteOrganizationAsync(string account, string orgId, CancellationToken ct = default)
    {
        var acct = Norm(account);
        if (!Guid.TryParse(orgId, out var id)) return false;
        string? name;
        await using (var ctx = Open(account))
        {
            var org = await ctx.NetworkOrganizations.FirstOrDefaultAsync(o => o.Id == id && o.AccountEmail == acct, ct).ConfigureAwait(false);
            if (org == null) return false;
            name = org.Name;
            // Memberships and the organization go in the same SaveChanges.
            ctx.NetworkOrganizationMemberships.RemoveRange(ctx.NetworkOrganizationMemberships.Where(m => m.OrganizationId == id));
            ctx.NetworkOrganizations.Remove(org);
            await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        await MutateStateAsync(account, s =>
        {
            s.Orgs.Remove(orgId);
            s.PendingMembers.RemoveAll(p => p.OrgId == orgId);
        }, ct).ConfigureAwait(false);
        // The event fires before the server push, so listeners see the local deletion whatever the
        // push outcome.
        OrganizationsChanged?.Invoke(acct);
        // False here also covers a missing sync and a failed push. In both cases the deletion is
        // queued for RetryPendingDeletesAsync.
        return await PushDeleteAsync(acct, orgId, name, ct).ConfigureAwait(false);
    }

    public async Task<PurgeResult> PurgeAllOrganizationsAsync(string account, CancellationToken ct = default)
    {
        // The list is a snapshot taken once. Every attempt counts as deleted, and any false result
        // counts as pending whatever its cause.
        var orgs = await ListOrganizationsAsync(account, ct).ConfigureAwait(false);
        var deleted = 0;
        var pending = 0;
        foreach (var org in orgs)
        {
            var synced = await DeleteOrganizationAsync(account, org.Id.ToString(), ct).ConfigureAwait(false);
            deleted++;
            if (!synced) pending++;
        }
        return new PurgeResult(deleted, pending);
    }

    /// <summary>지난번 서버에 알리지 못한 삭제를 다시 보낸다 — (보냄, 남음).</summary>
    public async Task<(int Sent, int Left)> RetryPendingDeletesAsync(string account, CancellationToken ct = default)
    {
        var acct = Norm(account);
        var sent = 0;
        // With no sync configured nothing is sent, and every queued deletion stays.
        foreach (var p in PendingOrgDeleteStore.Shared.Pending(acct))
        {
            if (_sync != null && await _sync.PushDeletedAsync(p.OrgId, p.Name, ct).ConfigureAwait(false))
            {
                PendingOrgDeleteStore.Shared.Forget(acct, p.OrgId);
                sent++;
            }
        }
        // Left is read after the loop, so it reflects the deletions just forgotten.
        return (sent, PendingOrgDeleteStore.Shared.Count(acct));
    }

    // ── 멤버 ─────────────────────────────────────────────────

    public Task<MemberAddResult> AddMembersDetailedAsync(string account, string orgId, IReadOnlyList<string> emails, CancellationToken ct = default)
        => AddMembersDetailedAsync(account, orgId, emails, ct, notify: true);

    private async Task<MemberAddResult> AddMembersDetailedAsync(string account, string orgId, IReadOnlyList<string> emails, CancellationToken ct, bool notify)
    {
        var acct = Norm(account);
        var wanted = emails.Select(NormalizeEmail).Where(e => e.Length > 0).Distinct().ToList();
        // A malformed ID, an organization outside this account, or any failure all give
        // Saved=false with empty lists.
        if (!Guid.TryParse(orgId, out var id)) return new MemberAddResult(false, Array.Empty<string>(), Array.Empty<string>(), 0);

        var added = new List<string>();
        var missing = new List<string>();
        var already = 0;
        try
        {
            await using (var ctx = Open(account))
            {
                if (!await ctx.NetworkOrganizations.AnyAsync(o => o.Id == id && o.AccountEmail == acct, ct).ConfigureAwait(false))
                    return new MemberAddResult(false, Array.Empty<string>(), Array.Empty<string>(), 0);
                // Contacts are matched only on PrimaryEmail equal to the normalised address.
                var contacts = await ctx.NetworkContacts
                    .Where(c => c.AccountEmail == acct && wanted.Contains(c.PrimaryEmail))
                    .ToDictionaryAsync(c => c.PrimaryEmail, c => c.Id, ct).ConfigureAwait(false);
                var members = await ctx.NetworkOrganizationMemberships
                    .Where(m => m.OrganizationId == id).Select(m => m.ContactId).ToListAsync(ct).ConfigureAwait(false);
                var memberSet = members.ToHashSet();
                foreach (var email in wanted)
                {
                    if (!contacts.TryGetValue(email, out var contactId)) { missing.Add(email); continue; }
                    // Adding to memberSet fails for an existing membership, which is counted
                    // instead of inserted.
                    if (!memberSet.Add(contactId)) { already++; continue; }
                    ctx.NetworkOrganizationMemberships.Add(new NetworkOrganizationMembershipEntity { OrganizationId = id, ContactId = contactId });
                    added.Add(email);
                }
                await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
            }
            // Addresses without a contact are recorded once per (organization, address) pair.
            // RelinkPendingMembersAsync picks them up later.
            if (missing.Count > 0)
            {
                await MutateStateAsync(account, s =>
                {
                    foreach (var email in missing.Where(e => !s.PendingMembers.Any(p => p.OrgId == orgId && p.Email == e)))
                        s.PendingMembers.Add(new PendingMember { OrgId = orgId, Email = email });
                }, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning("[NetworkCanvasStore] 멤버 추가 저장 실패 org={Org} code={Code}", orgId, ex.GetType().Name);
            return new MemberAddResult(false, Array.Empty<string>(), Array.Empty<string>(), 0);
        }

        // The server is told, and the event raised, only when at least one membership was really
        // inserted.
        if (notify && added.Count > 0)
        {
            await SyncAsync(account, orgId, ConfirmedOrgIntentEvent.MemberAdded(added), ct).ConfigureAwait(false);
            OrganizationsChanged?.Invoke(acct);
        }
        return new MemberAddResult(true, added, missing, already);
    }

    public async Task<bool> RemoveMemberAsync(string account, string orgId, string email, CancellationToken ct = default)
    {
        var acct = Norm(account);
        var normalized = NormalizeEmail(email);
        if (!Guid.TryParse(orgId, out var id)) return false;
        int removed;
        await using (var ctx = Open(account))
        {
            // The address is matched through the contact's PrimaryEmail, limited to this account.
            var rows = await ctx.NetworkOrganizationMemberships
                .Where(m => m.OrganizationId == id && m.Contact != null && m.Contact.AccountEmail == acct && m.Contact.PrimaryEmail == normalized)
                .ToListAsync(ct).ConfigureAwait(false);
            ctx.NetworkOrganizationMemberships.RemoveRange(rows);
            removed = await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        // A pending entry is cleared even when no membership row existed. In that case the method
        // returns false and sends nothing.
        await MutateStateAsync(account, s => s.PendingMembers.RemoveAll(p => p.OrgId == orgId && p.Email == normalized), ct).ConfigureAwait(false);
        if (removed > 0)
        {
            await SyncAsync(account, orgId, ConfirmedOrgIntentEvent.MemberRemoved(normalized), ct).ConfigureAwait(false);
            OrganizationsChanged?.Invoke(acct);
        }
        return removed > 0;
    }

    /// <summary>연락처가 없어 남겨 둔 멤버 중 이제 연락처가 생긴 것을 잇는다. 이은 수.</summary>
    public async Task<int> RelinkPendingMembersAsync(string account, CancellationToken ct = default)
    {
        // The state is read once. Groups come from this snapshot, not from the state each mutation
        // rewrites.
        var state = await LoadStateAsync(account, ct).ConfigureAwait(false);
        if (state.PendingMembers.Count == 0) return 0;
        var linked = 0;
        foreach (var group in state.PendingMembers.GroupBy(p => p.OrgId).ToList())
        {
            var r = await AddMembersDetailedAsync(account, group.Key, group.Select(p => p.Email).ToList(), ct, notify: false).ConfigureAwait(false);
            // Any Saved=false drops the whole group, including a failed save as well as a missing
            // organization.
            if (!r.Saved)
            {
                // 조직이 없어졌다 — 남겨 둔 멤버도 버린다.
                await MutateStateAsync(account, s => s.PendingMembers.RemoveAll(p => p.OrgId == group.Key), ct).ConfigureAwait(false);
                continue;
            }
            // Done means newly linked or already a member. With pending [a, b, c], Added [a] and
            // Missing [c], done is {a, b} and c stays pending.
            var done = r.Added.Concat(group.Select(p => p.Email).Where(e => !r.Missing.Contains(e))).ToHashSet();
            await MutateStateAsync(account, s => s.PendingMembers.RemoveAll(p => p.OrgId == group.Key && done.Contains(p.Email)), ct).ConfigureAwait(false);
            // Only new memberships count toward the returned total.
            linked += r.Added.Count;
        }
        if (linked > 0) OrganizationsChanged?.Invoke(Norm(account));
        return linked;
    }

    // ── 서버와 맞추기 ──────────────────────────────────────────

    /// <summary>
    /// 서버 확정 조직을 로컬에 반영한다 — 같은 ID 가 있으면 이름·메타·멤버를 서버 것으로, 없으면 만든다.
    /// 삭제 표식이 있는 조직은 지운다. (반영 수, 삭제 수).
    /// </summary>
    public async Task<(int Upserted, int Deleted)> ApplyDownloadedOrganizationsAsync(string account,
        IReadOnlyList<ConfirmedOrgDto>? organizations, IReadOnlyList<ConfirmedOrgTombstoneDto>? tombstones, CancellationToken ct = default)
    {
        var acct = Norm(account);
        var up = 0;
        var del = 0;
        foreach (var dto in organizations ?? Array.Empty<ConfirmedOrgDto>())
        {
            // Entries with a malformed ID or a blank name are skipped and not counted.
            if (!Guid.TryParse(dto.OrgId, out var id) || string.IsNullOrWhiteSpace(dto.Name)) continue;
            await using (var ctx = Open(account))
            {
                var org = await ctx.NetworkOrganizations.FirstOrDefaultAsync(o => o.Id == id, ct).ConfigureAwait(false);
                // A new row takes the server's ID, so later syncs refer to the same organization.
                if (org == null)
                    ctx.NetworkOrganizations.Add(org = new NetworkOrganizationEntity { Id = id, AccountEmail = acct });
                org.Name = dto.Name.Trim();
                // The local domain is kept when the server sends none.
                org.Domain = dto.Display?.Domain ?? org.Domain;
                org.UpdatedAt = DateTime.UtcNow;
                await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
            }
            var idText = id.ToString();
            await MutateStateAsync(account, s =>
            {
                var m = s.Meta(idText);
                // A null description keeps the local one. An empty string overwrites it.
                if (dto.Description != null) m.Description = dto.Description;
                if (dto.Display is { } d)
                {
                    // Position and size are replaced even by nulls. Color, reason and hash keep
                    // their local values when the server sends null.
                    m.X = d.PositionX; m.Y = d.PositionY; m.Width = d.Width; m.Height = d.Height;
                    m.ColorHex = d.ColorHex ?? m.ColorHex;
                    m.CategorizationReason = d.CategorizationReason ?? m.CategorizationReason;
                    m.SummaryMemberHash = d.SummaryMemberHash ?? m.SummaryMemberHash;
                }
            }, ct).ConfigureAwait(false);
            // Server members are only added, never removed, so local-only members remain. notify:
            // false avoids echoing the change back to the server.
            if (dto.MemberEmails is { Count: > 0 } members)
                await AddMembersDetailedAsync(account, idText, members, ct, notify: false).ConfigureAwait(false);
            up++;
        }

        // Tombstones delete locally only. Nothing is pushed or queued. Pending members left for
        // the organization are dropped by the next RelinkPendingMembersAsync, where the add
        // returns Saved=false.
        foreach (var tomb in tombstones ?? Array.Empty<ConfirmedOrgTombstoneDto>())
        {
            if (!Guid.TryParse(tomb.OrgId, out var id)) continue;
            await using var ctx = Open(account);
            var org = await ctx.NetworkOrganizations.FirstOrDefaultAsync(o => o.Id == id && o.AccountEmail == acct, ct).ConfigureAwait(false);
            if (org == null) continue;
            ctx.NetworkOrganizationMemberships.RemoveRange(ctx.NetworkOrganizationMemberships.Where(m => m.OrganizationId == id));
            ctx.NetworkOrganizations.Remove(org);
            await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
            await MutateStateAsync(account, s => s.Orgs.Remove(tomb.OrgId), ct).ConfigureAwait(false);
            del++;
        }
        if (up + del > 0) OrganizationsChanged?.Invoke(acct);
        return (up, del);
    }

    /// <summary>이름 키가 같은 조직을 먼저 만든 조직으로 합친다(멤버를 옮기고 뒤 조직은 지운다). 합친 수.</summary>
    public async Task<int> MergeDuplicateOrganizationsAsync(string account, CancellationToken ct = default)
    {
        var acct = Norm(account);
        var merged = 0;
        await using (var ctx = Open(account))
        {
            // Ordering by CreatedAt makes the first organization in each group the oldest, and
            // that one is kept.
            var orgs = await ctx.NetworkOrganizations.Where(o => o.AccountEmail == acct).OrderBy(o => o.CreatedAt).ToListAsync(ct).ConfigureAwait(false);
            foreach (var group in orgs.GroupBy(o => OrgNameKey(o.Name)).Where(g => g.Count() > 1))
            {
                var keep = group.First();
                var keepMembers = (await ctx.NetworkOrganizationMemberships.Where(m => m.OrganizationId == keep.Id)
                    .Select(m => m.ContactId).ToListAsync(ct).ConfigureAwait(false)).ToHashSet();
                foreach (var twin in group.Skip(1))
                {
                    var rows = await ctx.NetworkOrganizationMemberships.Where(m => m.OrganizationId == twin.Id).ToListAsync(ct).ConfigureAwait(false);
                    foreach (var row in rows)
                    {
                        // A member moves only if the kept organization lacks it. The twin's row is
                        // removed either way.
                        if (keepMembers.Add(row.ContactId))
                            ctx.NetworkOrganizationMemberships.Add(new NetworkOrganizationMembershipEntity { OrganizationId = keep.Id, ContactId = row.ContactId });
                        ctx.NetworkOrganizationMemberships.Remove(row);
                    }
                    // Merging is local only and sends nothing to the server.
                    ctx.NetworkOrganizations.Remove(twin);
                    merged++;
                }
            }
            // All groups are committed in a single SaveChanges.
            if (merged > 0) await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        if (merged > 0) OrganizationsChanged?.Invoke(acct);
        return merged;
    }

    /// <summary>색이 없거나 팔레트 밖인 조직에 팔레트 색을 순서대로 준다. 바꾼 수.</summary>
    public async Task<int> NormalizeOrganizationColorsAsync(string account, CancellationToken ct = default)
    {
        var orgs = await ListOrganizationsAsync(account, ct).ConfigureAwait(false);
        var changed = 0;
        await MutateStateAsync(account, s =>
        {
            // The index follows CreatedAt order, so the 14th organization gets palette entry 13 %
            // 12 = 1. Colors already in the palette are kept even when repeated.
            for (var i = 0; i < orgs.Count; i++)
            {
                var m = s.Meta(orgs[i].Id.ToString());
                if (m.ColorHex != null && OrgPalette.Contains(m.ColorHex, StringComparer.OrdinalIgnoreCase)) continue;
                m.ColorHex = OrgPalette[i % OrgPalette.Count];
                changed++;
            }
        }, ct).ConfigureAwait(false);
        return changed;
    }

    // ── 워크플로우 조직 트리거 범위 ───────────────────────────────

    /// <summary>조직들(ID 또는 이름)의 멤버 주소를 계정들에 걸쳐 모은다. 찾지 못한 조직이 있으면 Partial.</summary>
    public async Task<OrganizationTriggerScope> LoadOrganizationTriggerScopeAsync(IReadOnlyList<string> accounts, IReadOnlyCollection<string> orgIds, CancellationToken ct = default)
    {
        var detailed = await LoadOrganizationTriggerScopeDetailedAsync(accounts, orgIds, ct).ConfigureAwait(false);
        var emails = new HashSet<string>(detailed.Values.SelectMany(s => s.MemberEmails), StringComparer.OrdinalIgnoreCase);
        var names = detailed.Values.SelectMany(s => s.Names).Distinct(StringComparer.Ordinal).ToList();
        // Partial is set when a requested entry has no result. Blank or case-duplicate entries in
        // orgIds also lower the result count and set Partial.
        return new OrganizationTriggerScope(emails, names, detailed.Values.Any(s => s.Partial) || detailed.Count < orgIds.Count);
    }

    /// <summary>조직마다의 범위 — 키는 요청한 ID(또는 이름).</summary>
    public async Task<IReadOnlyDictionary<string, OrganizationTriggerScope>> LoadOrganizationTriggerScopeDetailedAsync(IReadOnlyList<string> accounts, IReadOnlyCollection<string> orgIds, CancellationToken ct = default)
    {
        var result = new Dictionary<string, OrganizationTriggerScope>(StringComparer.OrdinalIgnoreCase);
        foreach (var wanted in orgIds.Where(o => !string.IsNullOrWhiteSpace(o)))
        {
            var emails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new List<string>();
            var found = false;
            foreach (var account in accounts)
            {
                var orgs = await ListOrganizationsAsync(account, ct).ConfigureAwait(false);
                // A request matches by ID text or by name key, so one name can hit several
                // organizations across accounts.
                var hits = orgs.Where(o => o.Id.ToString().Equals(wanted, StringComparison.OrdinalIgnoreCase) || OrgNameKey(o.Name) == OrgNameKey(wanted)).ToList();
                if (hits.Count == 0) continue;
                found = true;
                var ids = hits.Select(h => h.Id).ToHashSet();
                names.AddRange(hits.Select(h => h.Name));
                foreach (var m in await ListMembershipsAsync(account, ct).ConfigureAwait(false))
                    if (ids.Contains(m.OrganizationId) && !string.IsNullOrEmpty(m.Contact?.PrimaryEmail)) emails.Add(m.Contact.PrimaryEmail);
            }
            // Only found requests get a key, and each per-request scope is never partial.
            if (found) result[wanted] = new OrganizationTriggerScope(emails, names.Distinct(StringComparer.Ordinal).ToList(), false);
        }
        return result;
    }

    // ── 내부 ─────────────────────────────────────────────────

    private EmailDbContext Open(string account) => _persistence.OpenStoreFor(Norm(account)).Create();

    private static string Norm(string account) => NormalizeEmail(account);

    private static string? DomainOf(IReadOnlyList<string> emails)
    {
        var domains = emails.Select(e => e.IndexOf('@') is var at and >= 0 ? NormalizeEmail(e[(at + 1)..]) : string.Empty)
            .Where(d => d.Length > 0).Distinct().ToList();
        return domains.Count == 1 ? domains[0] : null;
    }

    private async Task SyncAsync(string account, string orgId, ConfirmedOrgIntentEvent @event, CancellationToken ct)
    {
        // Without a sync nothing is sent. A failure is logged and the local change stays.
        if (_sync == null) return;
        try { await _sync.SyncCurrentStateAsync(this, Norm(account), orgId, @event, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning("[NetworkCanvasStore] 서버 미러 실패(로컬은 그대로) org={Org} code={Code}", orgId, ex.GetType().Name);
        }
    }

    private async Task<bool> PushDeleteAsync(string acct, string orgId, string? name, CancellationToken ct)
    {
        // Either a failed push or no sync at all queues the deletion for RetryPendingDeletesAsync.
        if (_sync != null && await _sync.PushDeletedAsync(orgId, name ?? string.Empty, ct).ConfigureAwait(false))
            return true;
        PendingOrgDeleteStore.Shared.Remember(acct, orgId, name ?? string.Empty);
        return false;
    }

    private async Task<WorkspaceState> LoadStateAsync(string account, CancellationToken ct)
    {
        await using var ctx = Open(account);
        var acct = Norm(account);
        // This read does not take _gate, so it can see the state from before a concurrent write
        // finishes.
        var row = await ctx.NetworkWorkspaces.AsNoTracking().FirstOrDefaultAsync(w => w.AccountEmail == acct, ct).ConfigureAwait(false);
        return Parse(row?.StateJson);
    }

    /// <summary>작업 공간 상태를 읽어 바꾸고 다시 쓴다 — 계정마다 한 행, 쓰기는 한 번에 하나.</summary>
    private async Task MutateStateAsync(string account, Action<WorkspaceState> mutate, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var ctx = Open(account);
            var acct = Norm(account);
            var row = await ctx.NetworkWorkspaces.FirstOrDefaultAsync(w => w.AccountEmail == acct, ct).ConfigureAwait(false);
            // The first write for an account creates its workspace row.
            if (row == null) ctx.NetworkWorkspaces.Add(row = new NetworkWorkspaceEntity { AccountEmail = acct });
            // Unreadable JSON parses as an empty state, and saving below then replaces the stored
            // text with it.
            var state = Parse(row.StateJson);
            mutate(state);
            row.StateJson = JsonSerializer.Serialize(state, JsonOpts);
            row.UpdatedAt = DateTime.UtcNow;
            await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static WorkspaceState Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new WorkspaceState();
        try { return JsonSerializer.Deserialize<WorkspaceState>(json, JsonOpts) ?? new WorkspaceState(); }
        catch (JsonException)
        {
            Log.Warning("[NetworkCanvasStore] 작업 공간 상태를 못 읽음 — 빈 상태로 시작");
            return new WorkspaceState();
        }
    }

    private sealed class WorkspaceState
    {
        public Dictionary<string, OrgMetaState> Orgs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, double[]> Positions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<PendingMember> PendingMembers { get; set; } = new();

        /// <summary>
        /// This creates the entry on demand. Calling it inside a mutation stores an empty entry
        /// even if nothing is set.
        /// </summary>
        public OrgMetaState Meta(string orgId)
        {
            if (!Orgs.TryGetValue(orgId, out var m)) Orgs[orgId] = m = new OrgMetaState();
            return m;
        }
    }

    private sealed class OrgMetaState
    {
        public string? Description { get; set; }
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Width { get; set; }
        public double? Height { get; set; }
        public string? ColorHex { get; set; }
        public string? CategorizationReason { get; set; }
        public string? SummaryMemberHash { get; set; }
    }

    private sealed class PendingMember
    {
        public string OrgId { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
    }
}
