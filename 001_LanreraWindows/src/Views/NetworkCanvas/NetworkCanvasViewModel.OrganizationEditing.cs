using Lanrera.Windows.Models;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>
/// 사이드바에서 조직을 편집하는 조각 — 멤버 추가·제거 · 이름/색 · 이동/크기 · 삭제(개별/전부) · 관련 메일 목록.
/// </summary>
public partial class NetworkCanvasViewModel
{
    // ── ① 멤버 추가/제거 (사이드바의 멤버 목록) ──

    public async Task<bool> AddMemberToOrganizationAsync(string organizationId, string email, bool notify = true)
    {
        // 계정을 먼저 확보한다.
        var account = await StoreAccountAsync(nameof(AddMemberToOrganizationAsync));
        if (string.IsNullOrEmpty(account)) return false;     // 에폭 변경(이 일 중에 계정 변경됨) 등
        var normalized = NetworkCanvasStore.NormalizeEmail(email);
        // 저장 여부(Saved)와 연결 여부(AllLinked)를 함께 받는다.
        var addResult = await _store.AddMembersDetailedAsync(account, organizationId, [normalized]);
        // Not saved means nothing is in the store. Drawing the member anyway would give a link
        // that disappears on the next refresh, so the screen is left as it is.
        if (!addResult.Saved)
        {
            // 못 넣었는데 되는 것처럼 화살표를 만들면, 다음 갱신에 사라지는 "거짓 연결"이 된다.
            // 저장돼 있지 않으니 화면도 그대로 둔다 + 사용자에게 알린다(의견).
            Serilog.Log.Warning(
                "[NetworkCanvas] 멤버 추가 저장 실패 — org={Org} member={Member} (화면도 그대로 둔다)",
                organizationId, MaskForLog(normalized));
            if (notify) NotifyMembersNotAdded(1);
            return false;
        }
        // Saved but linked to nobody means this account's store has no such contact yet. It is
        // reported as not added, the same as a save failure, and the screen is not changed.
        if (!addResult.AllLinked)
        {
            // 저장은 됐지만 이 계정 저장소에 아직 연락처가 없어 연결이 0명 — 실제로 연결된 게 없는데
            // 멤버처럼 보이게 그리지 않는다. 화면은 그대로 둔다.
            Serilog.Log.Warning(
                "[NetworkCanvas] 멤버 추가 — 연결 0명(이 계정 저장소에 연락처 없음) org={Org} member={Member} (화면은 그대로 둔다)",
                organizationId, MaskForLog(normalized));
            if (notify) NotifyMembersNotAdded(1);
            return false;
        }

        Serilog.Log.Information("[NetworkCanvas] 멤버 추가 — org={Org} member={Member} 새로 {Added} · 이미 멤버 {Already}",
            organizationId, MaskForLog(normalized), addResult.Added.Count, addResult.AlreadyMembers);

        // 화면에도 반영한다.
        var node = AllContactNodes.FirstOrDefault(c =>
            string.Equals(c.Email, normalized, StringComparison.OrdinalIgnoreCase));
        node?.OrganizationIds.Add(organizationId);

        // 멤버 목록(그림자)과 조직 색도 맞춘다 — 저장소엔 이미 들어갔으므로 다음 갱신에도 유지(④).
        SetOrganizationMember(organizationId, normalized, member: true);
        // The node takes the color of its primary organization, which may not be the one just
        // joined. If that organization is not on the canvas, the node keeps its current color.
        if (node is not null) node.ColorHex = OrganizationNodes.FirstOrDefault(o =>
            o.Id == node.PrimaryOrganizationId)?.ColorHex ?? node.ColorHex;

        ArrangeMembersInsideOrganizations();
        RaiseGraphChanged();
        // This signals the sidebar member list and the "+N" count to refresh for this
        // organization.
        OrganizationMembersChanged?.Invoke(organizationId);     // 사이드바 멤버 목록·"+N"
        return true;
    }

    /// <summary>이 계정의 <b>로컬</b> 원장에서 이름이 같은 조직에 이 연락처의 멤버십이 있으면 true — 제안 후보인지 판정.
    /// 원장 멤버십을 먼저 보고, 없으면 <see cref="NetworkCanvasStore.LoadOrganizationMetaAsync"/>의 조직 메타까지 본다.
    /// <b>읽기 전용</b>: 조직을 만들거나 연락처를 넣지 않는다(생성 경로는
    /// [CreateOrganizationFromMembershipSuggestionAsync]). 조회 실패 시 false — 최악의 경우 제안을 보여 줄 뿐
    /// 데이터는 건드리지 않는다.</summary>
    public async Task<bool> IsLocalOrganizationMemberAsync(string orgName, string email)
    {
        var targetName = (orgName ?? "").Trim();
        var targetEmail = NetworkCanvasStore.NormalizeEmail(email ?? "");
        if (targetName.Length == 0 || targetEmail.Length == 0) return false;
        try
        {
            var account = await StoreAccountAsync(nameof(IsLocalOrganizationMemberAsync));
            if (string.IsNullOrEmpty(account)) return false;     // 에폭 변경 등

            // 1) 로컬 원장/흔적의 같은 이름 조직에 이 연락처가 있으면 → 소속이다.
            var orgs = await _store.ListOrganizationsAsync(account);
            // Names are matched by OrgNameKey, so organizations whose names differ only in case or
            // spacing count as the same organization.
            var orgIds = orgs.Where(o => NetworkCanvasStore.OrgNameKey(o.Name) == NetworkCanvasStore.OrgNameKey(targetName))
                             .Select(o => o.Id).ToHashSet();
            // No organization has that name, so there is nothing to be a member of and the
            // membership list is not read.
            if (orgIds.Count == 0) return false;
            var target = NetworkCanvasStore.NormalizeEmail(targetEmail);
            return (await _store.ListMembershipsAsync(account)).Any(m => orgIds.Contains(m.OrganizationId)
                    && NetworkCanvasStore.NormalizeEmail(m.Contact?.PrimaryEmail ?? string.Empty) == target);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(
                "[NetworkCanvas] 제안 멤버 판정 실패 — 멤버 아님으로 본다(제안을 보여 준다) code={Code}", ex.GetType().Name);
            // A failure counts as not a member, so at worst the suggestion is still shown. No data
            // is changed.
            return false;
        }
    }

    /// <summary>관계 제안을 채택해 그 연락처를 멤버로 하는 새 조직을 만든다. 만들었으면 캔버스를 다시 읽는다.</summary>
    public async Task<bool> CreateOrganizationFromMembershipSuggestionAsync(string orgName, string email)
    {
        var created = await CreateOrganizationAsync(orgName, [email], origin: "full_accepted");
        if (created is null) return false;
        // The canvas is reloaded only if something was already on it. An empty canvas is left for
        // its own first load.
        if (AllContactNodes.Count > 0 || OrganizationNodes.Count > 0)
            await LoadDataAsync(true);   // 캔버스 갱신(연락처가 아직 로드 전이면 조직만 새로 표시됨)
        return true;
    }

    /// <summary>못 붙인 멤버가 있으면 사용자에게 알린다(경로 무관한 공통). 0명이면 아무 일도 없다.</summary>
    public void NotifyMembersNotAdded(int count)
    {
        // Zero or a negative count shows no banner.
        if (count <= 0) return;
        try
        {
            var account = _session.CurrentUserEmail?.Trim();
            UserNotice.Banner(L("network.actionFailed"),
                L("network.membersNotAddedNoContact", count,
                    string.IsNullOrEmpty(account) ? L("network.unknown") : account));
        }
        catch (Exception ex)
        {
            // A failed banner is only logged, so the add path still returns its own result.
            Serilog.Log.Debug("[NetworkCanvas] 못 넣은 멤버 안내 실패 — {Error}", ex.GetType().Name);
        }
    }

    /// <summary>조직의 멤버 목록이 바뀌면 발생한다(추가·제거) — 사이드바 멤버 목록·"+N"이 갱신 신호를 받는다〔R3〕.</summary>
    public event Action<string>? OrganizationMembersChanged;

    private void SetOrganizationMember(string organizationId, string normalizedEmail, bool member)
    {
        var org = OrganizationNodes.FirstOrDefault(o => o.Id == organizationId);
        if (org is null) return;

        var has = org.MemberEmails.Any(e =>
            string.Equals(NetworkCanvasStore.NormalizeEmail(e), normalizedEmail, StringComparison.OrdinalIgnoreCase));
        // Emails are compared after normalization, so adding twice never duplicates an entry and
        // removing drops every case variant. The list is replaced rather than changed in place.
        if (member && !has)
            org.MemberEmails = org.MemberEmails.Append(normalizedEmail).ToList();
        else if (!member && has)
            org.MemberEmails = org.MemberEmails
                .Where(e => !string.Equals(NetworkCanvasStore.NormalizeEmail(e), normalizedEmail,
                                           StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public async Task RemoveMemberFromOrganizationAsync(string organizationId, string email)
    {
        var account = await StoreAccountAsync(nameof(RemoveMemberFromOrganizationAsync));
        if (string.IsNullOrEmpty(account)) return;
        var normalized = NetworkCanvasStore.NormalizeEmail(email);
        Serilog.Log.Information("[NetworkCanvas] 멤버 제거 요청 — org={Org} member={Member}",
            organizationId, MaskForLog(normalized));
        LogReclassified(organizationId, "멤버 뺌");
        await _store.RemoveMemberAsync(account, organizationId, normalized);

        var node = AllContactNodes.FirstOrDefault(c =>
            string.Equals(c.Email, normalized, StringComparison.OrdinalIgnoreCase));
        node?.OrganizationIds.Remove(organizationId);

        SetOrganizationMember(organizationId, normalized, member: false);
        // After removal the node takes its remaining primary organization's color, or null when it
        // belongs to none.
        if (node is not null) node.ColorHex = node.PrimaryOrganizationId is { } pid
            ? OrganizationNodes.FirstOrDefault(o => o.Id == pid)?.ColorHex : null;

        ArrangeMembersInsideOrganizations();
        RaiseGraphChanged();
        OrganizationMembersChanged?.Invoke(organizationId);
    }

    /// <summary>조직 이름을 바꾼다 — 저장소에 커밋하고 캔버스도 갱신한다(사이드바 저장 버튼〔R2〕).</summary>
    /// <remarks>이미 있는 이름(대소문자/공백만 다른 것 포함)은 막는다 — <see cref="UserPrompt.Notify"/>가
    /// 알림으로 내린다.</remarks>
    public async Task<NetworkCanvasStore.OrgRenameResult> RenameOrganizationAsync(
        string organizationId, string newName)
    {
        var account = await StoreAccountAsync(nameof(RenameOrganizationAsync));
        // A missing account is reported as NotFound, which keeps it separate from DuplicateName.
        if (string.IsNullOrEmpty(account)) return NetworkCanvasStore.OrgRenameResult.NotFound;   // 중복(DuplicateName)과 별개의 실패 이유
        Serilog.Log.Information("[NetworkCanvas] 조직 이름 변경 요청 — org={Org} → {Name}",
            organizationId, OrgNameForLog(newName));
        var result = await _store.RenameOrganizationAsync(account, organizationId, newName);
        // For the dialog, this looks for the other organization that holds the clashing name. If
        // that organization is not on screen, the typed name is shown instead.
        if (result == NetworkCanvasStore.OrgRenameResult.DuplicateName)
        {
            var twinKey = NetworkCanvasStore.OrgNameKey(newName);
            var existing = OrganizationNodes
                .FirstOrDefault(o => o.Id != organizationId
                                  && NetworkCanvasStore.OrgNameKey(o.Name) == twinKey)?.Name ?? newName;
            UserPrompt.Notify(
                L("network.orgDupTitle", existing),
                L("network.orgDupMessage"),
                L("network.useAnotherName"));
            return NetworkCanvasStore.OrgRenameResult.DuplicateName;
        }
        // On any result other than Ok the on-screen name is left unchanged.
        if (result != NetworkCanvasStore.OrgRenameResult.Ok) return result;
        LogReclassified(organizationId, "이름 바꿈");

        var org = OrganizationNodes.FirstOrDefault(o => o.Id == organizationId);
        if (org is not null) org.Name = newName;
        RaiseGraphChanged();
        return result;
    }

    private void LogReclassified(string organizationId, string what)
    {
        try
        {
            var node = OrganizationNodes.FirstOrDefault(o => o.Id == organizationId);
            // Organizations with no categorization reason are not recorded.
            if (node is null || string.IsNullOrWhiteSpace(node.CategorizationReason)) return;   // 분류 근거가 없는 조직은 기록하지 않는다
            // Only the first 8 characters of the id go into the reason code. For example, a
            // 36-character id is logged as its first 8 characters, and shorter ids are logged
            // whole.
            var tag = organizationId.Length > 8 ? organizationId[..8] : organizationId;
            WorkflowEngine.Core.AiObservation.Reaction("org_group", "reclassified", null, note: $"{what} org={tag}");
        }
        catch (Exception ex) { Serilog.Log.Debug("[NetworkCanvas] 분류 수정 반응 줄 실패 — {Error}", ex.GetType().Name); }
    }

    /// <summary>방금 쓴 사용자 지정 색(조직 id 없이 — 사이드바 '조직 편집' 탭과 공유).</summary>
    public IReadOnlyList<string> RecentColors => Theme.Customization.LanreraColorStore.Shared.RecentColors;

    /// <summary>사용자 지정 색을 최근 색으로 기록한다.</summary>
    public void RememberRecentColor(string hex) => Theme.Customization.LanreraColorStore.Shared.RememberRecentColor(hex);

    /// <summary>조직의 색을 바꾼다 — 저장소 커밋 후 조직 노드와 그 조직이 주 소속인 연락처 노드의 색을 모두 바꾼다〔R3〕.</summary>
    public async Task UpdateOrganizationColorAsync(string organizationId, string colorHex)
    {
        var account = await StoreAccountAsync(nameof(UpdateOrganizationColorAsync));
        if (string.IsNullOrEmpty(account)) return;
        Serilog.Log.Information(
            "[NetworkCanvas] 조직 색 변경 — org={Org} {Old} → {New}",
            organizationId,
            OrganizationNodes.FirstOrDefault(o => o.Id == organizationId)?.ColorHex ?? "(없음)",
            colorHex);
        await _store.UpdateOrganizationColorAsync(account, organizationId, colorHex);

        var org = OrganizationNodes.FirstOrDefault(o => o.Id == organizationId);
        if (org is not null) org.ColorHex = colorHex;
        // Only contacts whose primary organization is this one are recolored. Members whose
        // primary organization is another keep that color.
        foreach (var node in ContactNodes.Where(c => c.PrimaryOrganizationId == organizationId))
            node.ColorHex = colorHex;

        ArrangeMembersInsideOrganizations();
        RaiseGraphChanged();
    }

    /// <summary>조직 카드를 이동한 최종 위치를 화면과 저장소에 반영한 뒤 멤버 배치를 다시 맞춘다.</summary>
    public async Task UpdateOrganizationPositionAsync(string organizationId, PointD position)
    {
        var account = await StoreAccountAsync(nameof(UpdateOrganizationPositionAsync));
        if (string.IsNullOrEmpty(account)) return;
        var org = OrganizationNodes.FirstOrDefault(o => o.Id == organizationId);
        // The card moves on screen before the store write, so the new position shows even while
        // the save is still pending.
        if (org is not null) org.Position = position;
        Serilog.Log.Debug("[NetworkCanvas] 조직 이동 — org={Org} ({X:0},{Y:0}) node={Found}",
            organizationId, position.X, position.Y, org is not null);
        await _store.UpdateOrganizationPositionAsync(account, organizationId, position);
        ArrangeMembersInsideOrganizations();
        RaiseGraphChanged();
    }

    public async Task UpdateOrganizationSizeAsync(string organizationId, SizeD size)
    {
        var account = await StoreAccountAsync(nameof(UpdateOrganizationSizeAsync));
        if (string.IsNullOrEmpty(account)) return;
        // The size is clamped to a width of at least 220 and a height of at least MinHeight before
        // it is shown and saved.
        ApplyOrganizationSize(organizationId, size);
        Serilog.Log.Debug("[NetworkCanvas] 조직 크기 — org={Org} {W:0}x{H:0}", organizationId, size.Width, size.Height);
        await _store.UpdateOrganizationSizeAsync(account, organizationId, size);
        RaiseGraphChanged();
    }

    /// <summary>조직을 삭제한다. 저장소에 삭제를 기록한 뒤 다시 읽는다. 반환값은 동기화까지 끝나지 않았으면
    /// 안내 텍스트, 완전히 처리됐거나 계정을 확보하지 못했으면 <see langword="null"/>.
    /// 호출자가 텍스트를 다이얼로그로 낸다.</summary>
    public async Task<string?> DeleteOrganizationAsync(string organizationId)
    {
        var account = await StoreAccountAsync(nameof(DeleteOrganizationAsync));
        if (string.IsNullOrEmpty(account)) return null;
        var name = OrganizationNodes.FirstOrDefault(o => o.Id == organizationId)?.Name;
        Serilog.Log.Information("[NetworkCanvas] 조직 삭제 요청 — org={Org} name={Name}",
            organizationId, name is null ? "(화면에 없음)" : OrgNameForLog(name));
        var synced = await _store.DeleteOrganizationAsync(account, organizationId);
        Serilog.Log.Information("[NetworkCanvas] 조직 삭제 결과 — org={Org} synced={Synced}",
            organizationId, synced);
        // After a single delete, contacts keep their positions.
        await LoadDataAsync(forceRebuild: false);
        // Null means fully done. The text is shown only while the delete has not yet synced.
        return synced ? null : L("network.deleteOrgPendingSync");
    }

    /// <summary>현재 표시 중인 조직 수를 물음 텍스트에 넣은 문장(예: "조직 8개를 모두 삭제할까요?").</summary>
    public string DeleteAllOrgsConfirmText => L("network.deleteAllOrgsConfirm", OrganizationNodes.Count);

    /// <summary>조직을 전부 지운다(저장소의 전수 삭제). 계정을 확보하지 못하면 빈 문자열,
    /// 아니면 깨끗이 지웠는지에 따라 완료 또는 되살아날 위험을 알리는 안내문을 돌려준다.</summary>
    public async Task<string?> DeleteAllOrganizationsAsync()
    {
        var account = await StoreAccountAsync(nameof(DeleteAllOrganizationsAsync));
        // An empty string, not null, means no account could be secured. The caller can tell it
        // apart from a real message.
        if (string.IsNullOrEmpty(account)) return string.Empty;
        Serilog.Log.Information("[NetworkCanvas] 조직 전부 삭제 요청 — 화면 조직 {N}개", OrganizationNodes.Count);
        var result = await _store.PurgeAllOrganizationsAsync(account);
        Serilog.Log.Information("[NetworkCanvas] 조직 전부 삭제 결과 — {Result}", result.ToString());
        // After deleting everything, contacts are re-anchored because every card they sat in is
        // gone.
        await LoadDataAsync(forceRebuild: true);
        return result.CleanlyPurged
            ? L("network.deleteAllOrgsDone", result.LocalDeleted)
            : L("network.deleteAllOrgsRevivalRisk", result.LocalDeleted);
    }

    /// <summary>
    /// Contact positions and card sizes are settled together here. Every add, remove, recolor or
    /// move should end by calling this, so cards grow to fit their members and the connection lines
    /// are rebuilt.
    /// </summary>
    private void ArrangeMembersInsideOrganizations()
    {
        // 연락처 위치 캐시와 조직 카드 크기를 실제 멤버 수에 맞춘다 —
        // 조직이 넓어지면 멤버를 다시 배치한다.
        foreach (var (contactEmail, position) in GraphLayoutEngine.ArrangeContacts(
                     ContactNodes.ToList(), OrganizationNodes.ToList()))
        {
            _contactPositionsCache[contactEmail] = position;
        }
        var changed = false;
        foreach (var org in OrganizationNodes.ToList())
        {
            var members = ContactNodes.Count(c => c.OrganizationIds.Contains(org.Id));
            // Height only grows. The current height is the floor, so removing members never
            // shrinks a card the user made taller.
            var requiredHeight = Math.Max(OrganizationCardLayout.RequiredHeight(members), org.Size.Height);
            // 220 is the same minimum width that ApplyOrganizationSize enforces. A card narrower
            // than that is widened here.
            var requiredWidth = Math.Max(220, org.Size.Width);
            // Differences of 0.5 or less count as unchanged. This stops rounding noise from
            // resizing cards and laying them out a second time.
            if (Math.Abs(requiredHeight - org.Size.Height) <= 0.5 &&
                Math.Abs(requiredWidth - org.Size.Width) <= 0.5) continue;
            ApplyOrganizationSize(org.Id, new SizeD(requiredWidth, requiredHeight));
            changed = true;
        }
        // Contacts are arranged a second time only when a card changed size, because the first
        // pass used the old card bounds.
        if (changed)
        {
            foreach (var (contactEmail, position) in GraphLayoutEngine.ArrangeContacts(
                         ContactNodes.ToList(), OrganizationNodes.ToList()))
            {
                _contactPositionsCache[contactEmail] = position;
            }
        }
        // Connections are rebuilt even when no size changed, since membership itself may have
        // changed.
        RebuildConnections();
    }

    private void ApplyOrganizationSize(string organizationId, SizeD size)
    {
        var org = OrganizationNodes.FirstOrDefault(o => o.Id == organizationId);
        if (org is null) return;
        var width = Math.Max(220, size.Width);
        var height = Math.Max(OrganizationCardLayout.MinHeight, size.Height);
        org.Size = new SizeD(width, height);
    }

    private void RebuildConnections()
    {
        var rebuilt = GraphLayoutEngine.MakeConnections(
            AccountNodes.ToList(), ContactNodes.ToList(), OrganizationNodes.ToList());
        // The collection is cleared and refilled in place, so anything bound to Connections sees
        // the new set.
        Connections.Clear();
        foreach (var c in rebuilt) Connections.Add(c);
        RaiseGraphChanged();
    }

    // ── 🔲 우측 메일 리스트 — 선택한 연락처/조직에 관련된 메일을 본다. 투어 데모 중이면 데모 메일을 쓴다. ──

    public Task FetchRelatedEmailsAsync(string contactEmail)
    {
        // While the tour demo is running, its emails replace the real lookup and no store query is
        // made.
        var demo = TourDemoRelatedEmails;
        if (demo is not null)
        {
            ApplyDemoRelatedEmails(demo);
            return Task.CompletedTask;
        }
        var normalized = NetworkCanvasStore.NormalizeEmail(contactEmail);
        return LoadRelatedAsync(e => MatchesContact(e, normalized));
    }

    public Task FetchRelatedEmailsAsync(OrganizationNode org)
    {
        var demo = TourDemoRelatedEmails;
        if (demo is not null)
        {
            ApplyDemoRelatedEmails(demo);
            return Task.CompletedTask;
        }
        // Member emails are normalized into a case-insensitive set, so duplicates and case
        // variants are checked only once.
        var members = org.MemberEmails
            .Select(NetworkCanvasStore.NormalizeEmail)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return LoadRelatedAsync(e => members.Any(m => MatchesContact(e, m)));
    }

    /// <summary>계정마다 캔버스에 보일 메일 중 조건에 맞는 것을 모아 관련 메일 목록을 채운다(최신순).</summary>
    private async Task LoadRelatedAsync(Func<EmailEntity, bool> predicate)
    {
        IsRelatedEmailsLoading = true;
        try
        {
            var accounts = await ResolveAccountEmailsAsync(CancellationToken.None);
            var related = accounts.Count == 0
                ? new List<EmailEntity>()
                : await Task.Run(() => CollectCanvasMailsAsync(accounts, predicate));
            RelatedEmails.ReplaceAll(related);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[NetworkCanvas] 관련 메일 읽기 실패 — {Kind}", ex.GetType().Name);
        }
        finally
        {
            IsRelatedEmailsLoading = false;
        }
    }

    private void ApplyDemoRelatedEmails(IReadOnlyList<EmailEntity> demo)
    {
        RelatedEmails.ReplaceAll(demo);
        // The demo path clears the loading flag itself because LoadRelatedAsync is never called.
        IsRelatedEmailsLoading = false;
    }
}
