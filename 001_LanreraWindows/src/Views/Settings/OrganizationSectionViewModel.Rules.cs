using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Manager.Auth;

namespace Lanrera.Windows.Views.Settings;

/// <summary>조직 섹션 화면 상태 — 판정·표시용 순수 도우미.</summary>
public sealed partial class OrganizationSectionViewModel : ObservableObject
{
    /// <summary>"조직 없음" 카드 — 한 번 읽은 뒤 조직이 없을 때만.</summary>
    internal static bool ShowsNoOrgCard(bool hasOrg, bool checkedOnce) => !hasOrg & checkedOnce;

    /// <summary>첫 호스팅 도메인 — 상태 목록에서 먼저, 없으면 임시 칩에서.</summary>
    internal static string? FirstHostedDomain(IEnumerable<OrgDomain>? statuses, IEnumerable<string>? fallback)
    {
        // Hosted status entries win over the fallback chips. A hosted entry with a blank domain is
        // skipped, and null statuses count as none.
        var found = statuses?.FirstOrDefault(d => d.Hosted && !string.IsNullOrWhiteSpace(d.Domain))?.Domain;
        if (found != null) return found;
        // The fallback chips are only consulted when no status entry is both hosted and non-blank.
        // Null or all-blank input yields null.
        return fallback?.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d));
    }

    /// <summary>도메인 목록 화면 분류 — 호스팅됨·외부 연결됨.</summary>
    internal static (IReadOnlyList<string> Hosted, IReadOnlyList<(string Domain, bool Pending)> External) SplitDomains(
        IReadOnlyCollection<OrgDomain>? statuses, IReadOnlyCollection<string>? fallback)
    {
        // An empty status list is treated like a failed load. Every non-blank chip goes to the
        // hosted column, and the external column stays empty.
        if (statuses == null || statuses.Count == 0)
        {
            // 상태가 없으면(로드 실패) 임시 칩(멤버 도메인, 권위 없음)을 호스팅 칸에 둔다.
            return (fallback?.Where(d => !string.IsNullOrWhiteSpace(d)).ToList() ?? new List<string>(),
                Array.Empty<(string Domain, bool Pending)>());
        }
        // Entries with a blank domain appear in neither column.
        var hosted = statuses.Where(d => d.Hosted && !string.IsNullOrWhiteSpace(d.Domain)).Select(d => d.Domain).ToList();
        // Pending means a status equal to "pending", ignoring case. Any other status, including
        // null, shows as externally hosted.
        var external = statuses.Where(d => !d.Hosted && !string.IsNullOrWhiteSpace(d.Domain))
            .Select(d => (d.Domain, Pending: string.Equals(d.Status, "pending", StringComparison.OrdinalIgnoreCase))).ToList();
        return (hosted, external);
    }

    /// <summary>멤버 행의 조직 주소 — Owlu로 만든 주소(org_email)가 최우선.</summary>
    internal static string? OrgEmailFor(string? memberEmail, string? memberOrgEmail, string? primaryEmail, IEnumerable<string> linkedEmails, IEnumerable<string>? orgDomains)
    {
        // 1순위: 서버가 돌려준 Lanrera 주소.
        if (!string.IsNullOrEmpty(memberOrgEmail)) return memberOrgEmail;
        // 2순위: 이 멤버가 이 기기 주 계정일 때, 연결된 계정 중 조직 도메인 주소.
        if (primaryEmail == null || !string.Equals(memberEmail, primaryEmail, StringComparison.OrdinalIgnoreCase)) return null;
        // Org domains are trimmed and lowercased before matching, and null org domains mean none.
        // The linked email is lowercased too, but it is not trimmed.
        var domains = new HashSet<string>((orgDomains ?? Array.Empty<string>()).Select(d => d.Trim().ToLowerInvariant()));
        if (domains.Count == 0) return null;
        return linkedEmails.FirstOrDefault(e => e.ToLowerInvariant().Split('@') is [_, var d] && domains.Contains(d));
    }

    /// <summary>역할 → 표시 문구 키(owner/admin/member). 미지 값은 member.</summary>
    internal static string RoleLabelKey(string? role) => (role ?? "").Trim().ToLowerInvariant() switch
    {
        "owner" => "wf.org.roleOwner",
        "admin" => "wf.org.roleAdmin",
        _ => "wf.org.roleMember",
    };

    /// <summary>사람 관리(초대·내보내기) 가능 — owner·admin.</summary>
    internal static bool IsManagerRole(string? role) =>
        IsOwnerRole(role) || string.Equals((role ?? "").Trim(), "admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>조직 소유자인가.</summary>
    internal static bool IsOwnerRole(string? role) => string.Equals((role ?? "").Trim(), "owner", StringComparison.OrdinalIgnoreCase);

    /// <summary>행의 내보내기 단추 — 관리자만, 본인·소유자 제외.</summary>
    internal static bool CanRemoveMember(string? myRole, string? memberRole, bool isMe) =>
        IsManagerRole(myRole) && !IsOwnerRole(memberRole) && !isMe;

    /// <summary>행의 소유권 이전 단추 — 소유자만, 본인 제외.</summary>
    internal static bool CanOfferOwnership(string? myRole, bool isMe) =>
        IsOwnerRole(myRole) && !isMe;

    /// <summary>멤버 행의 주소 — 멤버 email 이 먼저, 없으면 조직 주소.</summary>
    internal static string MemberPrimaryAddress(string? email, string? orgEmail) => string.IsNullOrWhiteSpace(email) ? orgEmail ?? "" : email;

    /// <summary>조직 나가기 실패 문구 — 소유자는 <c>owner_must_transfer</c>.</summary>
    internal static string LeaveErrorText(Exception ex) => (ex as OrgApiException)?.Detail switch
    {
        "owner_must_transfer" => L("wf.org.ownerLeaveHint"),
        _ => L("wf.org.errorGeneric"),
    };

    /// <summary>공유 주소 비밀번호 바꾸기 실패 문구 — <c>limit_exceeded</c> / <c>rotation_in_progress</c> / 그 밖의 실패.</summary>
    internal static string RotateSharedErrorText(Exception ex) => (ex as OrgApiException)?.Detail switch
    {
        "limit_exceeded" => L("wf.org.rotateSharedLimit"),
        "rotation_in_progress" => L("wf.org.rotateSharedBusy"),
        _ => L("wf.org.rotateSharedFailed"),
    };

    /// <summary>조직 삭제 실패 문구 — <c>org_delete_not_solo</c>(멤버가 있다) / <c>org_delete_not_owner</c>(소유자가 아니다) / 그 밖의 실패.</summary>
    internal static string DeleteOrgErrorText(Exception ex) => (ex as OrgApiException)?.Detail switch
    {
        "org_delete_not_solo" => L("wf.org.deleteOrgNotSolo"),
        "org_delete_not_owner" => L("wf.org.deleteOrgNotOwner"),
        _ => L("wf.org.deleteOrgFailed"),
    };

    /// <summary>
    /// 조직용 전환 시트의 주 동작 가능 판정.
    /// — "기존 조직" 또는 "새 조직 이름" 중 하나가 있어야 하고, 이미 보내는 중이 아닐 때만.
    /// </summary>
    internal static bool CanConvert(string? existingOrgId, string newOrgName, bool busy)
        => (existingOrgId != null || !string.IsNullOrWhiteSpace(newOrgName)) && !busy;

    /// <summary>Lanrera 가 호스팅하는 IMAP 주소인가 — 비밀번호 방식 + Lanrera 메일 서버.</summary>
    internal static bool IsLanreraHostedAccount(string? provider, string? imapHost)
    {
        // Only password-auth providers qualify. A null provider is checked as an empty string.
        if (!MailProviderPolicy.UsesPasswordAuth(provider ?? "")) return false;
        var host = (imapHost ?? string.Empty).ToLowerInvariant();
        // This is a substring match on the lowercased host, so any host that contains the mail
        // host string qualifies.
        return host.Contains(LanreraMailHost);
    }

    /// <summary>email 의 도메인 부분(마지막 @ 뒤, 소문자). @ 없으면 null.</summary>
    internal static string? EmailDomain(string? email)
    {
        var at = (email ?? string.Empty).Trim();
        var i = at.LastIndexOf('@');
        return i < 0 || i == at.Length - 1 ? null : at[(i + 1)..].ToLowerInvariant();
    }

    /// <summary>멤버 글자 원형 — email 첫 글자(없으면 "?").</summary>
    internal static string Initial(string? email)
        => string.IsNullOrEmpty(email) ? "?" : email[..1].ToUpperInvariant();

    /// <summary>host 가 비어 있으면 Lanrera 메일 서버 기본값으로 채운다.</summary>
    private static string Host(string? host) => string.IsNullOrWhiteSpace(host) ? LanreraMailHost : host;

    /// <summary>조직 관리 화면 오류 문구 — 401(세션 없음)은 따로.</summary>
    internal static string ManageErrorText(Exception ex) => (ex as OrgApiException)?.StatusCode switch
    {
        401 => L("wf.org.errorNoSession"),
        _ => L("wf.org.errorGeneric"),
    };
}
