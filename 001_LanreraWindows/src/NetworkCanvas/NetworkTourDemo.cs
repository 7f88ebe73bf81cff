/*
 * Builds a fixed, in-memory sample network for the guided tour: fourteen person capsules, three
 * groups and eight incoming mails, all with made-up addresses. People() and Organizations() share
 * the group id constants and the same addresses, so each person's OrganizationIds matches the
 * MemberEmails of the group that lists them; the two lists are kept in step by hand. Names and
 * texts go through InsightLocalizer on every call, so each call returns new objects in the current
 * language. Every node starts at (0, 0), and mail timestamps are counted back from the moment
 * Emails() runs.
 */
namespace Lanrera.Windows.NetworkCanvas;

using Lanrera.Windows.Insights;
using Lanrera.Windows.Models;
using Lanrera.Windows.NetworkCanvas.Models;

/// <summary>
/// Network 가이드 투어 전용 가짜 인맥 데이터. 중심 인물(Yujin Park)과 그가 속한 계정, 3개 집단에
/// 연결된 인물들, 그리고 그 인물들이 보낸 가짜 메일을 만든다.
/// </summary>
public static class NetworkTourDemo
{
    /// <summary>투어용 가짜 계정 이메일. 실제로 로그인하지는 않는다.</summary>
    public const string AccountEmail = "me@demo.mailhub.example";

    /// <summary>중심 인물.</summary>
    public const string FocusedPersonEmail = "yujin.park@demo.mailhub.example";

    /// <summary>중심 집단.</summary>
    public const string FocusedOrgId = OrgProductId;

    /// <summary>
    /// These ids are what link people to groups: People() puts them in each person's orgIds and
    /// Organizations() uses them as group Id, so both sides must use the same constant.
    /// </summary>
    public const string OrgProductId = "tour-demo-org-product";
    public const string OrgClientId = "tour-demo-org-client";
    public const string OrgCommunityId = "tour-demo-org-community";

    /// <summary>
    /// Each group member gets the same hex color as its group node, so a group and its people share
    /// one color; the two unaffiliated people pass none and keep a null ColorHex.
    /// </summary>
    private const string ProductColor = "#4ECDC4";
    private const string ClientColor = "#FFA07A";
    private const string CommunityColor = "#BB8FCE";

    /// <summary>
    /// Short alias that keeps the many localized lookups readable; each lookup runs when a list is
    /// built, not once when the type loads.
    /// </summary>
    private static string L(string key) => InsightLocalizer.L(key);

    /// 인물 노드 목록. 본인(`IsUser`) 노드는 넣지 않는다.
    public static List<CapsuleNode> People() =>
    [
        // ── 중심 집단(`tour-demo-org-product`) ──
        Person(FocusedPersonEmail, L("networkTour.demo.person.yujinPark"), 58, [OrgProductId],
            colorHex: ProductColor),
        Person("minho.lee@demo.mailhub.example", L("networkTour.demo.person.minhoLee"), 44, [OrgProductId],
            colorHex: ProductColor),
        Person("sora.jung@demo.mailhub.example", L("networkTour.demo.person.soraJung"), 37, [OrgProductId],
            colorHex: ProductColor),
        Person("jaewon.han@demo.mailhub.example", L("networkTour.demo.person.jaewonHan"), 21, [OrgProductId],
            colorHex: ProductColor),
        Person("hyemin.kim@demo.mailhub.example", L("networkTour.demo.person.hyeminKim"), 16, [OrgProductId],
            colorHex: ProductColor),

        // ── 고객 집단(`tour-demo-org-client`) ──
        Person("kevin@brookspartners.com", "Kevin Brooks", 33, [OrgClientId], accounts: [AccountEmail, "work@demo.mailhub.example"],
            colorHex: ClientColor),
        Person("lisa.wong@nortatec-client.com", "Lisa Wong", 27, [OrgClientId], accounts: [AccountEmail, "work@demo.mailhub.example"],
            colorHex: ClientColor),
        Person("daniel@vntg.vc", L("networkTour.demo.person.danielCho"), 12, [OrgClientId], accounts: ["work@demo.mailhub.example"],
            colorHex: ClientColor),
        Person("grace@globaltrade.co", "Grace Park", 8, [OrgClientId], accounts: ["work@demo.mailhub.example"],
            colorHex: ClientColor),

        // ── 커뮤니티 집단(`tour-demo-org-community`) ──
        Person("news@mailhub.example", L("networkTour.demo.person.lanreraNewsletter"), 19, [OrgCommunityId],
            colorHex: CommunityColor),
        Person("noreply@devforum.io", "Dev Forum", 9, [OrgCommunityId],
            colorHex: CommunityColor),
        Person("digest@designhub.cc", "Design Hub", 5, [OrgCommunityId],
            colorHex: CommunityColor),

        // ── 어떤 집단에도 속하지 않은 인물 ──
        Person("woosung.choi@demo.mailhub.example", L("networkTour.demo.person.woosungChoi"), 14, []),
        Person("anna@startup.io", "Anna Schmidt", 6, []),
    ];

    private static CapsuleNode Person(string email, string name, int count, string[] orgIds,
        string[]? accounts = null, string? colorHex = null)
    {
        // With no accounts given, the person is tied only to the demo AccountEmail; Kevin Brooks
        // passes two and Daniel only the work account. RelatedAccounts and AccountEmails both come
        // from this one list, as a set and an array, so a repeated account would appear once in
        // the set but twice in the array.
        var accountList = accounts ?? [AccountEmail];
        return new()
        {
            Id = "tour-demo-person-" + email,
            Email = email,
            DisplayName = name,
            IsUser = false,
            IsAccount = false,
            Position = new PointD(0, 0),
            RelatedAccounts = new HashSet<string>(accountList),
            EmailCount = count,
            AccountEmails = [.. accountList],
            OrganizationIds = new HashSet<string>(orgIds),
            ColorHex = colorHex,
        };
    }

    /// <summary>세 개의 가짜 집단. 집단마다 소속 인물이 3명 이상이다.</summary>
    public static List<OrganizationNode> Organizations() => new()
    {
        new OrganizationNode
        {
            // Must equal the constant used in People(), and MemberEmails must repeat those
            // people's Email values exactly; changing one side alone leaves person and group
            // mismatched.
            Id = OrgProductId,
            Name = L("networkTour.demo.org.product.name"),
            Position = new PointD(0, 0),
            Size = new SizeD(120, 120),
            MemberEmails =
            [
                FocusedPersonEmail, "minho.lee@demo.mailhub.example", "sora.jung@demo.mailhub.example",
                "jaewon.han@demo.mailhub.example", "hyemin.kim@demo.mailhub.example",
            ],
            ColorHex = ProductColor,
            DescriptionText = L("networkTour.demo.org.product.desc"),
        },
        new OrganizationNode
        {
            Id = OrgClientId,
            Name = L("networkTour.demo.org.client.name"),
            Position = new PointD(0, 0),
            Size = new SizeD(120, 120),
            MemberEmails =
            [
                "kevin@brookspartners.com", "lisa.wong@nortatec-client.com", "daniel@vntg.vc", "grace@globaltrade.co",
            ],
            ColorHex = ClientColor,
            DescriptionText = L("networkTour.demo.org.client.desc"),
        },
        new OrganizationNode
        {
            Id = OrgCommunityId,
            Name = L("networkTour.demo.org.community.name"),
            Position = new PointD(0, 0),
            Size = new SizeD(120, 120),
            MemberEmails =
            [
                "news@mailhub.example", "noreply@devforum.io", "digest@designhub.cc",
            ],
            ColorHex = CommunityColor,
            DescriptionText = L("networkTour.demo.org.community.desc"),
        },
    };

    /// <summary>가짜 메일 목록 — 모두 중심 집단 인물이 보낸 메일이다.</summary>
    private static (string senderName, string email, string subject, int daysAgo)[] MailSpecs() =>
    [
        (L("networkTour.demo.person.yujinPark"), FocusedPersonEmail, L("networkTour.demo.mail.sprintKickoff"), 2),
        (L("networkTour.demo.person.minhoLee"), "minho.lee@demo.mailhub.example", L("networkTour.demo.mail.releaseNotes"), 6),
        (L("networkTour.demo.person.soraJung"), "sora.jung@demo.mailhub.example", L("networkTour.demo.mail.designQa"), 12),
        (L("networkTour.demo.person.yujinPark"), FocusedPersonEmail, L("networkTour.demo.mail.sprintKickoffRe"), 14),
        (L("networkTour.demo.person.jaewonHan"), "jaewon.han@demo.mailhub.example", L("networkTour.demo.mail.apiSpec"), 28),
        (L("networkTour.demo.person.hyeminKim"), "hyemin.kim@demo.mailhub.example", L("networkTour.demo.mail.userInterview"), 45),
        (L("networkTour.demo.person.minhoLee"), "minho.lee@demo.mailhub.example", L("networkTour.demo.mail.roadmap"), 68),
        (L("networkTour.demo.person.yujinPark"), FocusedPersonEmail, L("networkTour.demo.mail.onboarding"), 96),
    ];

    /// <see cref="NetworkTourDemoSession.RelatedEmails"/>에 실리는 가짜 메일 목록.
    public static List<EmailEntity> Emails()
    {
        // Specs are turned into mails in their listed order, and index i feeds both the mail id
        // and its thread number.
        var specs = MailSpecs();
        var list = new List<EmailEntity>(specs.Length);
        for (var i = 0; i < specs.Length; i++)
        {
            // daysAgo counts back from local now: the first spec (2) gives DateTime.Now minus two
            // days. ThreadID is i + 1, so the eight mails fall into threads 1 to 8, one each, even
            // the two kickoff mails from the focused person.
            var (senderName, email, subject, daysAgo) = specs[i];
            // The id joins the index with a new GUID in "N" form (32 hex digits, no hyphens), so
            // calling Emails() twice yields different ids for the same spec; every mail is
            // incoming with Uid 0.
            list.Add(new EmailEntity
            {
                Id = $"tour-demo-mail-{i}-{Guid.NewGuid():N}",
                Subject = subject,
                Sender = senderName,
                Email = email,
                AccountEmail = AccountEmail,
                Timestamp = DateTime.Now.AddDays(-daysAgo),
                ThreadID = i + 1,
                IsOutgoing = false,
                Uid = 0,
                InboxType = "INBOX",
            });
        }
        // The list holds one mail per spec, in spec order, so eight entries.
        return list;
    }
}
