using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 수신자 도구를 <b>한 곳에서</b> 쓰기 위한 매니저.
/// <list type="number">
///   <item><b>추출기 파이프라인 호출</b> — 단계별 추출기 단일 진입점({@link EmailTool}, {@link RecipientNameExtractTool},
///         {@link RecipientResolveTool}, {@link RecipientMergeTool}, {@link RecipientFormatTool})에 위임한다.
///         <see cref="Acquire"/> 로 발급한 <see cref="RecipientSuggestionToolHandle"/> 은 <see cref="Cancel"/> /
///         <see cref="Dispose"/> 때 모두 해제된다.</item>
///   <item><b>수신자 후보 수집</b> — 요약 엔티티 이메일·힌트, 이름 해소(연락처·조직), 발신자/본문 조직 멤버,
///         컨텍스트 본문·받는사람. 연락처·조직은 <see cref="IMcpContactService"/>, 별칭 해소는
///         <see cref="IRecipientResolver"/> 를 통해 호출한다.</item>
/// </list>
/// </summary>
public sealed class RecipientSuggestionManager : IDisposable
{
    /// <summary>외부에 공개할 출력 키.</summary>
    public static readonly IReadOnlySet<string> PublicOutputKeys = new HashSet<string>
    {
        "draft_recipients",
        "suggested_recipients",
        "suggested_recipients_count",
        "suggested_recipients_formatted",
    };

    /// <summary>스트림 백프레셔 상한(토큰 수).</summary>
    public const int StreamBackpressureMaxTokens = 4096;

    private readonly object _lock = new();
    private readonly List<RecipientSuggestionToolHandle> _liveHandles = new();

    #region Lifecycle

    /// <summary>추출 도구 호출용 핸들을 발급하고, 해제될 때까지 살아 있는 핸들로 보관한다.</summary>
    public RecipientSuggestionToolHandle Acquire(string toolName)
    {
        var handle = new RecipientSuggestionToolHandle(toolName);
        lock (_lock)
            _liveHandles.Add(handle);

        return handle;
    }

    public void Cancel()
    {
        List<RecipientSuggestionToolHandle> snapshot;
        lock (_lock)
        {
            // The handles are copied and the list cleared under the lock, then disposed outside
            // it, so handle disposal never runs while the lock is held. Handles acquired after
            // this point stay live.
            snapshot = new List<RecipientSuggestionToolHandle>(_liveHandles);
            _liveHandles.Clear();
        }

        foreach (var handle in snapshot)
            handle.Dispose();
    }

    /// <summary>
    /// Disposing only cancels, so the manager can still issue handles afterwards.
    /// </summary>
    public void Dispose() => Cancel();

    #endregion

    /// <summary>본문에서 이메일 주소 추출 — {@link EmailTool#extract} 단일 진입점.</summary>
    public IReadOnlyList<string> ExtractEmails(string bodyText) => EmailTool.Extract(bodyText);

    /// <summary>AI 프롬프트에서 수신자 이름 추출 — {@link RecipientNameExtractTool#extractNamesAsync} 단일 진입점.</summary>
    public async Task<IReadOnlyList<string>> ExtractNamesAsync(
        EmailEntitySnapshot emailContext,
        string prompt,
        IWorkflowAiClient ai,
        int maxCount = 5,
        CancellationToken ct = default) =>
        await RecipientNameExtractTool.ExtractNamesAsync(emailContext, prompt, ai, maxCount, ct).ConfigureAwait(false);

    /// <summary>
    /// 이름을 이메일로 해소 — <see cref="IRecipientResolver"/> 가 있으면 그쪽으로, 없으면
    /// {@link RecipientResolveTool#resolveNames} 로 보낸다.
    /// </summary>
    public async Task<IReadOnlyList<RecipientCandidate>> ResolveAsync(
        IReadOnlyList<string> names,
        IRecipientResolver? resolver,
        IMcpContactService? contacts = null,
        CancellationToken ct = default)
    {
        // An empty name list returns without calling the resolver or the contact service.
        if (names.Count == 0)
            return Array.Empty<RecipientCandidate>();

        // A resolver takes precedence over the contact service when both are given.
        if (resolver != null)
            return ToCandidates(await resolver.ResolveNamesAsync(names, ct).ConfigureAwait(false));

        return await RecipientResolveTool.ResolveNamesAsync(names, contacts, ct).ConfigureAwait(false);
    }

    /// <summary>본인 계정 제외 후 병합 — {@link RecipientMergeTool#excludingAccount}, {@link RecipientMergeTool#merge}.</summary>
    public IReadOnlyList<RecipientCandidate> Finalize(IReadOnlyList<RecipientCandidate> candidates, string? ownAccount) =>
        RecipientMergeTool.Merge(RecipientMergeTool.ExcludingAccount(candidates, ownAccount));

    /// <summary>본인 이메일 제외 — {@link RecipientMergeTool#excludingAccount}.</summary>
    public IReadOnlyList<RecipientCandidate> ExcludeOwnAccount(IReadOnlyList<RecipientCandidate> candidates, string? ownAccount) =>
        RecipientMergeTool.ExcludingAccount(candidates, ownAccount);

    /// <summary>지정한 제외 이메일 제거 — {@link RecipientExcludeTool#excluding}.</summary>
    public IReadOnlyList<RecipientCandidate> ExcludeRecipients(
        IReadOnlyList<RecipientCandidate> candidates,
        IEnumerable<string>? excluding) =>
        RecipientExcludeTool.Excluding(candidates, excluding);

    /// <summary>
    /// 콘텐츠 신뢰도 기반 후보 합치기 — 이메일(소문자) 기준으로 중복을 합쳐 최고 점수와 그 출처 태그를 남기고,
    /// 서로 다른 출처 태그가 하나 늘 때마다 0.05 를 더한다(상한 1.0). 결과는 점수 내림차순. 결정론 경로.
    /// </summary>
    public IReadOnlyList<RecipientCandidate> MergeByRelevance(IReadOnlyList<RecipientCandidate> candidates)
    {
        // 정규화 키(소문자) 순서를 유지하면서(첫 등장 위치) 중복을 합친다.
        var orderedKeys = new List<string>();
        var bestScore = new Dictionary<string, double>();
        var tags = new Dictionary<string, HashSet<string>>();
        var names = new Dictionary<string, string>();
        var topTag = new Dictionary<string, string>();
        var emailOrig = new Dictionary<string, string>();

        foreach (var c in candidates)
        {
            var trimmed = c.Email.Trim();
            var key = trimmed.ToLowerInvariant();
            if (key.Length == 0)
                continue;

            // The first occurrence fixes the output order. A later duplicate replaces the score,
            // tag and original casing only if its score is strictly higher, so on ties the first
            // one seen wins.
            if (!bestScore.ContainsKey(key))
            {
                orderedKeys.Add(key);
                bestScore[key] = c.Score;
                topTag[key] = c.SourceTag;
                emailOrig[key] = trimmed;
            }
            else if (c.Score > bestScore[key])
            {
                bestScore[key] = c.Score;
                topTag[key] = c.SourceTag;
                emailOrig[key] = trimmed;
            }

            if (!tags.TryGetValue(key, out var tagSet))
            {
                tagSet = new HashSet<string>(StringComparer.Ordinal);
                tags[key] = tagSet;
            }
            tagSet.Add(c.SourceTag);

            // The first non-blank name is kept, even if it came from a lower-scoring duplicate.
            if (!names.ContainsKey(key) && !string.IsNullOrWhiteSpace(c.Name))
                names[key] = c.Name!;
        }

        // OrderByDescending is stable, so candidates with equal scores stay in first-appearance
        // order.
        return orderedKeys
            .Select(key =>
            {
                // Every stored key has a tag set, so the fallback of 1 never adds reinforcement.
                var distinctAxes = tags.TryGetValue(key, out var ts) ? ts.Count : 1;
                // Each extra distinct source tag adds 0.05. Example: best 0.85 seen under smart,
                // history and sender_org gives 0.85 + 0.05 × 2 = 0.95. With best 1.0 the Math.Min
                // below caps it at 1.0.
                var reinforced = bestScore[key] + RelevanceWeight.ReinforcementPerAxis * Math.Max(0, distinctAxes - 1);
                var score = Math.Min(1.0, reinforced);
                return new RecipientCandidate(
                    Email: emailOrig[key],
                    Name: names.TryGetValue(key, out var n) ? n : null,
                    Score: score,
                    SourceTag: topTag[key]);
            })
            .OrderByDescending(c => c.Score)
            .ToList();
    }

    /// <summary>smart → history → context 순으로 이어 붙여 <see cref="MergeByRelevance"/> 로 합친다.</summary>
    public IReadOnlyList<RecipientCandidate> MergeHybrid(
        IReadOnlyList<RecipientCandidate> history,
        IReadOnlyList<RecipientCandidate> context,
        IReadOnlyList<RecipientCandidate> smart)
        => MergeByRelevance(smart.Concat(history).Concat(context).ToList());

    /// <summary>수신자 출력 형식 포매팅 — {@link RecipientFormatTool#format}.</summary>
    public string FormatCandidates(IReadOnlyList<RecipientCandidate> candidates, RecipientOutputFormat outputFormat)
    {
        // Any unmapped format value falls back to email-only output.
        var fmt = outputFormat switch
        {
            RecipientOutputFormat.EmailOnly => RecipientFormatTool.Format.EmailOnly,
            RecipientOutputFormat.NameAndEmail => RecipientFormatTool.Format.NameAndEmail,
            RecipientOutputFormat.Full => RecipientFormatTool.Format.Full,
            RecipientOutputFormat.Organized => RecipientFormatTool.Format.Organized,
            _ => RecipientFormatTool.Format.EmailOnly,
        };
        return RecipientFormatTool.Render(candidates, fmt);
    }

    #region Suggest

    /// <summary>
    /// 이력 기반 추천 — 별도 IO 없이 스냅샷의 발신자 정보만으로 발신자를 최고 점수 후보로 낸다.
    /// </summary>
    public IReadOnlyList<RecipientCandidate> SuggestFromHistory(EmailEntitySnapshot email)
    {
        // With no sender address there is nothing to suggest, and an empty list is returned.
        if (string.IsNullOrEmpty(email.Email))
            return Array.Empty<RecipientCandidate>();

        return new List<RecipientCandidate>
        {
            new(email.Email, email.Sender, 1.0, TagHistory),
        };
    }

    /// <summary>
    /// 본문 기반 **컨텍스트 보조** 추천 — 발신자(0.9)와 받는사람 목록(0.7). 추출 결과가 없을 때의 폴백으로 쓰인다.
    /// </summary>
    public IReadOnlyList<RecipientCandidate> SuggestFromContext(EmailEntitySnapshot email)
    {
        var list = new List<RecipientCandidate>();
        if (!string.IsNullOrEmpty(email.Email))
            list.Add(new RecipientCandidate(email.Email, email.Sender, 0.9, TagContext));

        var toRecipients = email.ToRecipients;
        if (toRecipients != null)
        {
            // The To list is split on commas only, and blank pieces are skipped. Each address is
            // added untrimmed of any display-name wrapper.
            foreach (var raw in toRecipients.Split(','))
            {
                var addr = raw.Trim();
                if (addr.Length > 0)
                    list.Add(new RecipientCandidate(addr, null, 0.7, TagContext));
            }
        }
        return list;
    }

    /// <summary>
    /// 전달(Forward) 수신자 추천 — 보낸 이력에서 전달 대상을 뽑아 <see cref="MergeByRelevance"/> 로 합친다.
    /// </summary>
    public IReadOnlyList<RecipientCandidate> SuggestForwardTargets(
        EmailEntitySnapshot email, IEnumerable<ForwardHistoryTool.SentRow> sentRows, int maxCount)
    {
        var list = ForwardHistoryTool.ForwardTargets(sentRows, email.Email, email.SenderDomain, maxCount);
        return MergeByRelevance(list);
    }

    // 출처별 신뢰도 가중치(결정론).
    private static class RelevanceWeight
    {
        public const double BodyExplicitEmail = 1.0;
        public const double RecipientHint = 0.95;
        public const double ContactResolve = 0.9;
        public const double SenderHistory = 1.0;
        public const double SenderOrg = 0.85;
        public const double NameToOrg = 0.8;
        public const double BodyOrg = 0.75;
        public const double ToRecipient = 0.7;
        public const double ReinforcementPerAxis = 0.05;
    }

    /// <summary>
    /// 요약 엔티티 이메일·힌트, 요약 참가자 이름 해소, 발신자/본문 조직 멤버를 모아 합친다.
    /// 후보가 하나도 없으면 컨텍스트 추천으로 폴백한다.
    /// </summary>
    public async Task<IReadOnlyList<RecipientCandidate>> SuggestSmartAsync(
        EmailEntitySnapshot email,
        string resolvedPrompt,
        int maxCount,
        MailSummaryReport? summary,
        IMcpContactService contacts,
        IRecipientResolver? resolver = null,
        CancellationToken ct = default)
    {
        var candidates = new List<RecipientCandidate>();

        // 1) 요약 JSON 엔티티 기반 이메일 추출 — participants/facts 본문에 명시된 메일주소는 최고 가중치
        var entityEmails = summary?.Entities.Emails.Select(e => e.Email).ToList() ?? new List<string>();
        foreach (var addr in entityEmails)
            candidates.Add(new RecipientCandidate(addr, null, RelevanceWeight.BodyExplicitEmail, TagSmart));
        var hintList = summary?.RecipientHints ?? Array.Empty<MailSummaryReport.RecipientHint>();
        foreach (var hint in hintList)
            candidates.Add(new RecipientCandidate(hint.Email, null, RelevanceWeight.RecipientHint, TagSmart));
        if (entityEmails.Count > 0 || hintList.Count > 0)
            Log.Debug("[RecipientSuggestionManager] STEP 0: 요약 엔티티 이메일 {EmailCount}개 + 힌트 {HintCount}개",
                entityEmails.Count, hintList.Count);

        // Organizations are fetched once up front and shared by name resolution and both
        // organization axes, so the contact service is queried for them only once per call.
        var allOrgs = contacts == null
            ? Array.Empty<McpOrganization>()
            : await contacts.FetchOrganizationsAsync(ct).ConfigureAwait(false);

        // 2) 본문·요약 이름 해소(연락처·조직)
        var namesFromSummary = (summary?.Entities.Participants ?? Array.Empty<string>())
            .Take(maxCount).ToList();
        if (namesFromSummary.Count > 0)
        {
            Log.Debug("[RecipientSuggestionManager] STEP 1: 요약 participants {Count}개 — {Names}",
                namesFromSummary.Count, string.Join(", ", namesFromSummary));
            candidates.AddRange(
                await ResolveNamesWithLogAsync(namesFromSummary, allOrgs, contacts, resolver, ct).ConfigureAwait(false));
        }

        // 3) ④ 발신자 조직 멤버, ⑤ 본문의 조직명 멤버
        candidates.AddRange(SuggestFromSenderOrganization(email, allOrgs));
        // The sender-organization and body-organization candidates carry separate tags, so a
        // member found by both gets the per-axis reinforcement in MergeByRelevance.
        candidates.AddRange(SuggestFromBodyOrganizations(summary, allOrgs));

        // 4) 폴백(컨텍스트 본문/받는사람) — 위 단계에서 후보가 하나도 나오지 않을 때만.
        if (candidates.Count == 0)
        {
            Log.Debug("[RecipientSuggestionManager] STEP 3: 추출 결과 없음, context 폴백");
            // The fallback runs only when no earlier step produced any candidate. Any single
            // summary email or organization member suppresses the sender and To-list context.
            return MergeByRelevance(SuggestFromContext(email));
        }

        return MergeByRelevance(candidates);
    }


    /// <summary>
    /// 발신자가 속한 조직의 다른 멤버(0.85) — 연락처 서비스의 조직 목록 기준.
    /// </summary>
    public IReadOnlyList<RecipientCandidate> SuggestFromSenderOrganization(
        EmailEntitySnapshot email,
        IReadOnlyList<McpOrganization> orgs)
    {
        var sender = (email.Email ?? string.Empty).Trim().ToLowerInvariant();
        if (sender.Length == 0)
            return Array.Empty<RecipientCandidate>();

        var result = new List<RecipientCandidate>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var org in orgs)
        {
            var members = org.MemberEmails.Select(m => m.Trim().ToLowerInvariant()).ToList();
            // Members are trimmed and lowercased before the membership test, so the sender matches
            // regardless of casing or surrounding spaces.
            if (!members.Contains(sender))
                continue;

            foreach (var m in members)
            {
                // The sender itself is excluded. The seen set stops a member shared by several of
                // the sender's organizations from appearing twice.
                if (m == sender || m.Length == 0)
                    continue;
                if (seen.Add(m))
                    result.Add(new RecipientCandidate(m, null, RelevanceWeight.SenderOrg, TagSenderOrg));
            }
        }

        if (result.Count > 0)
            Log.Debug("[RecipientSuggestionManager] 축④ 발신자 조직 멤버 {Count}명", result.Count);

        return result;
    }

    /// <summary>
    /// 본문(summary + participants) 텍스트에 조직명이 포함되면 해당 조직 멤버(0.75) — 연락처 서비스의 조직 목록 기준.
    /// </summary>
    public IReadOnlyList<RecipientCandidate> SuggestFromBodyOrganizations(
        MailSummaryReport? summary,
        IReadOnlyList<McpOrganization> orgs)
    {
        if (summary == null)
            return Array.Empty<RecipientCandidate>();

        // The haystack is the summary text plus participant names, lowercased once so each
        // organization name can be matched case-insensitively.
        var haystack = string.Join("\n", new[] { summary.Summary }.Concat(summary.Entities.Participants)).ToLowerInvariant();
        if (haystack.Trim().Length == 0)
            return Array.Empty<RecipientCandidate>();

        var result = new List<RecipientCandidate>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var matchedOrgNames = new List<string>();
        foreach (var org in orgs)
        {
            var orgName = org.Name.Trim();
            // An organization name shorter than two characters is skipped, because it would match
            // almost any text.
            if (orgName.Length < 2)  // 1글자 조직명 오인 방지
                continue;
            if (!haystack.Contains(orgName.ToLowerInvariant()))
                continue;

            matchedOrgNames.Add(orgName);
            foreach (var m in org.MemberEmails.Select(m => m.Trim().ToLowerInvariant()))
            {
                if (m.Length == 0)
                    continue;
                if (seen.Add(m))
                    result.Add(new RecipientCandidate(m, null, RelevanceWeight.BodyOrg, TagBodyOrg));
            }
        }

        if (result.Count > 0)
            Log.Debug("[RecipientSuggestionManager] 축③ 본문 조직 {Orgs} → {Count}명",
                string.Join(", ", matchedOrgNames), result.Count);

        return result;
    }

    /// <summary>
    /// 요약 등의 이름을 연락처 → 조직 멤버 순으로 해소. 연락처 서비스 없이 resolver 만 있으면 resolver 로 한 번에 해소한다.
    /// 이메일 형태는 그대로 채택, 실패 시 제외.
    /// </summary>
    private async Task<List<RecipientCandidate>> ResolveNamesWithLogAsync(
        IReadOnlyList<string> names,
        IReadOnlyList<McpOrganization> allOrgs,
        IMcpContactService? contacts,
        IRecipientResolver? resolver,
        CancellationToken ct)
    {
        var results = new List<RecipientCandidate>();

        // contacts == null 인데 resolver 만 있으면 연락처·조직 루프 없이 Resolver 1회.
        if (contacts == null && resolver != null)
        {
            var suggestions = await resolver.ResolveNamesAsync(names, ct).ConfigureAwait(false);
            Log.Debug("[RecipientSuggestionManager] resolve(executor 훅): {InCount}개 이름 → {OutCount}명",
                names.Count, suggestions.Count);
            results.AddRange(ToCandidates(suggestions));
            return results;
        }

        foreach (var name in names)
        {
            // Any name containing '@' is accepted as an address as is, with no validation, at the
            // hint weight of 0.95.
            if (name.Contains('@'))
            {
                results.Add(new RecipientCandidate(name, null, 0.95, TagSmart));
                continue;
            }

            // 연락처 우선.
            if (contacts != null)
            {
                // Only the first of up to three contact hits is used.
                var hit = (await contacts.SearchContactsAsync(name, limit: 3, ct).ConfigureAwait(false)).FirstOrDefault();
                if (hit != null)
                {
                    results.Add(new RecipientCandidate(hit.Email, hit.DisplayName, RelevanceWeight.ContactResolve, TagSmart));
                    Log.Debug("[RecipientSuggestionManager] resolve 성공 (연락처): {Name} → {Email}",
                        AiObservation.Peek(name), WorkflowRunTrace.MaskEmails(hit.Email ?? string.Empty));
                    continue;
                }
            }

            // The test is a case-insensitive substring match of the name inside the organization
            // name, and the first organization in list order wins. All of its members are added
            // untrimmed at 0.8.
            var matchedOrg = allOrgs.FirstOrDefault(o =>
                o.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
            if (matchedOrg != null)
            {
                foreach (var memberEmail in matchedOrg.MemberEmails)
                    results.Add(new RecipientCandidate(memberEmail, null, RelevanceWeight.NameToOrg, TagSmart));
                Log.Debug("[RecipientSuggestionManager] resolve 성공 (조직): {Name} → {Count}명",
                    AiObservation.Peek(name), matchedOrg.MemberEmails.Count);
                continue;
            }

            // A name that matches neither a contact nor an organization is only logged and
            // produces no candidate.
            Log.Debug("[RecipientSuggestionManager] resolve 실패, 제외: {Name}", AiObservation.Peek(name));
        }

        return results;
    }

    #endregion

    #region Mapping

    public static IReadOnlyList<RecipientCandidate> ToCandidates(
        IReadOnlyList<RecipientSuggestion> suggestions)
    {
        return suggestions
            .Select(s => new RecipientCandidate(
                Email: s.Email,
                Name: s.Name,
                Score: s.Score,
                SourceTag: s.Source switch
                {
                    RecipientSuggestionSource.History => TagHistory,
                    RecipientSuggestionSource.Context => TagContext,
                    _ => TagSmart,
                }))
            .ToList();
    }

    public static IReadOnlyList<RecipientSuggestion> ToSuggestions(
        IReadOnlyList<RecipientCandidate> candidates)
    {
        return candidates
            .Select(c => new RecipientSuggestion(
                Email: c.Email,
                Name: c.Name,
                Score: c.Score,
                Source: c.SourceTag switch
                {
                    TagHistory => RecipientSuggestionSource.History,
                    TagContext => RecipientSuggestionSource.Context,
                    _ => RecipientSuggestionSource.Smart,
                }))
            .ToList();
    }

    
    private const string TagHistory = "history";
    private const string TagContext = "context";
    private const string TagSmart = "smart";
    private const string TagSenderOrg = "sender_org";
    private const string TagBodyOrg = "body_org";
    #endregion

}
