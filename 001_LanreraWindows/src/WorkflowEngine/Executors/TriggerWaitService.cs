using System.Globalization;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 실행 시점에 받은 메일을 재조회해 대기 조건(wait_for_mail/wait_for_condition)을 폴링한다.
/// 메일 조회는 주입된 `IWorkflowMailQuerySource` 로만 하고, AI 호출(wait_for_condition 판정)은
/// 주입된 `IWorkflowAiClient` 로만 한다.
/// </summary>
public sealed class TriggerWaitService
{
    /// <summary>
    /// 대기 시간 상한 미설정·0 이하일 때 쓰는 기본값(분).
    /// </summary>
    internal const int DefaultWaitTimeoutMinutes = 30;

    /// <summary>
    /// Thirty seconds between polls means a 30-minute timeout gives about 60 polls.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    private const int FetchLimit = 30;
    /// <summary>
    /// Limits AI calls to five judgments per poll, taken from at most FetchLimit mails.
    /// </summary>
    private const int ConditionCandidateLimit = 5;

    private readonly IWorkflowMailQuerySource _mailQuery;
    private readonly IWorkflowAiClient? _aiClient;

    public TriggerWaitService(IWorkflowMailQuerySource mailQuery, IWorkflowAiClient? aiClient)
    {
        _mailQuery = mailQuery;
        _aiClient = aiClient;
    }

    /// <summary>
    /// 스케줄러 대기 모드가 대기 모드이면 폴링 대기를 수행한다. 대상 메일을 찾으면 그 메일을
    /// 트리거 메일로 컨텍스트에 덮어쓰고, 이후 노드(작성 초안 등)는 이 메일을 같은 대화의 맥락으로 사용한다.
    /// </summary>
    public Task ApplyWaitConditionIfNeededAsync(
        SchedulerMode mode, WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct)
    {
        return mode switch
        {
            SchedulerMode.WaitForMail => WaitForMailAsync(node, context, ct),
            SchedulerMode.WaitForCondition => WaitForConditionAsync(node, context, ct),
            _ => Task.CompletedTask // 그 밖의 모드는 대기하지 않는다.
        };
    }

    /// <summary>
    /// wait_for_mail — "발신 이메일" + "메일 제목 키워드" 필터로 조회 후 코드로 매칭. AI 호출은 0회.
    /// </summary>
    private async Task WaitForMailAsync(
        WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct)
    {
        var sender = TriggerWaitMailMatchTool.Normalize(node.Config.SchedulerWaitSender);
        var keyword = TriggerWaitMailMatchTool.Normalize(node.Config.SchedulerWaitSubjectKeyword);
        var timeoutMinutes = ResolveTimeoutMinutes(node.Config.SchedulerTimeoutMinutes);
        // 이 대기가 시작된 순간부터 온 메일만 본다.
        var waitStartedAt = DateTime.UtcNow;
        var deadline = waitStartedAt.AddMinutes(timeoutMinutes);
        context.Store("wait_mode", "wait_for_mail");
        context.Store("wait_sender", sender);
        context.Store("wait_subject_keyword", keyword);
        context.Store("wait_timeout_minutes", timeoutMinutes);
        Log.Information(
            "[TriggerExecutor] 대기 시작(wait_for_mail): sender={Sender}, keyword={Keyword}, timeout={Timeout}m",
            WorkflowRunTrace.MaskEmails(sender), ViewModels.LogPrivacy.Shape(keyword), timeoutMinutes);

        while (true)
        {
            if (ct.IsCancellationRequested || context.IsCancelled)
                throw WorkflowExecutionException.Cancelled(context.RunId);

            // A failed query returns an empty list, so a query error counts as a poll with no mail
            // and the loop keeps waiting.
            var fetched = await FetchRecentIncomingAsync(waitStartedAt, sender, ct).ConfigureAwait(false);
            // The first match in the order the query source returns wins; outgoing mail is dropped
            // even if the source includes it.
            var matched = fetched.FirstOrDefault(m =>
                !m.IsOutgoing
                && TriggerWaitMailMatchTool.MatchesWaitMail(m.Email, m.Subject, sender, keyword));
            if (matched != null)
            {
                ApplyMatchedMail(context, matched, modeLabel: "wait_for_mail");
                return;
            }

            // The deadline is checked only after a poll, so a match found on the final poll still
            // succeeds.
            if (DateTime.UtcNow >= deadline)
                throw WorkflowExecutionException.Timeout(node.Id, timeoutMinutes * 60);
            await DelayAsync(deadline, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// wait_for_condition — 시간 필터로 좁힌 받은 메일 후보마다 조건 프롬프트로 AI 판정.
    /// 후보는 최대 5건만 보고, 이미 판정한 메일은 기록해 중복 호출을 막는다.
    /// </summary>
    private async Task WaitForConditionAsync(
        WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct)
    {
        var prompt = TriggerWaitMailMatchTool.Normalize(node.Config.SchedulerWaitCondition);
        // Checked before the AI client, so an empty prompt is reported even when no client is
        // configured.
        if (prompt.Length == 0)
        {
            throw WorkflowExecutionException.InvalidConfiguration(
                node.Id, Insights.InsightLocalizer.L("wf.trigger.waitConditionPromptRequired"));
        }

        var aiClient = _aiClient;
        if (aiClient == null)
        {
            AppStatus.Sensors.WorkflowSensor.TriggerFailed("TriggerExecutor", "wait_condition_no_ai_client", null, null);
            throw WorkflowExecutionException.InvalidConfiguration(node.Id, "wait_for_condition requires an AI client but none is configured");
        }

        var timeoutMinutes = ResolveTimeoutMinutes(node.Config.SchedulerTimeoutMinutes);
        // 진입 시각 이후에 온 메일만 후보로 삼는다.
        var waitStartedAt = DateTime.UtcNow;
        var deadline = waitStartedAt.AddMinutes(timeoutMinutes);
        context.Store("wait_mode", "wait_for_condition");
        context.Store("wait_condition_prompt", prompt);
        context.Store("wait_timeout_minutes", timeoutMinutes);
        Log.Information("[TriggerExecutor] 대기 시작(wait_for_condition): timeout={Timeout}m", timeoutMinutes);

        // Lives for this one wait only; an equal key (same sender, subject and time) is judged at
        // most once.
        var evaluatedMessageKeys = new HashSet<string>();

        while (true)
        {
            if (ct.IsCancellationRequested || context.IsCancelled)
                throw WorkflowExecutionException.Cancelled(context.RunId);

            // 보낸 사람 필터 없이 시간 필터로만 조회하고, 받은 메일 최대 5건까지만 본다.
            var fetched = await FetchRecentIncomingAsync(waitStartedAt, null, ct).ConfigureAwait(false);
            // Already judged mails still take up the five slots, so a mail beyond the first five
            // non-outgoing mails is never judged.
            var candidates = fetched
                .Where(m => !m.IsOutgoing)
                .Take(ConditionCandidateLimit)
                .ToList();

            foreach (var mail in candidates)
            {
                if (ct.IsCancellationRequested || context.IsCancelled)
                    throw WorkflowExecutionException.Cancelled(context.RunId);

                // 이미 판정한 메일(발신자|제목|시각)은 AI 를 다시 부르지 않는다.
                var messageKey = TriggerWaitMatch.MessageIdentity(mail);
                // The key is added before the AI call and removed again if the judgment fails, so
                // a mail whose judgment failed is retried on later polls.
                if (!evaluatedMessageKeys.Add(messageKey))
                    continue;

                bool matched;
                try
                {
                    // AI 판정 호출을 trigger_judge 로 관측 기록에 남긴다.
                    using (Core.AiObservation.Use("trigger_judge", prompt, null, null, context.RunId, null, null))
                    {
                        matched = await aiClient.RequestJudgmentAsync(
                            prompt,
                            ToEmailSnapshot(context, mail),
                            ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the run stops instead of the mail being treated
                    // as "not matched".
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[TriggerExecutor] 대기 조건 AI 판정 실패 — 해당 메일 건너뜀");
                    AppStatus.Sensors.WorkflowSensor.TriggerFailed("TriggerExecutor", "wait_condition_judgment", ex, null);
                    // Any other AI failure counts as no match, so a broken AI keeps the wait going
                    // until the timeout.
                    evaluatedMessageKeys.Remove(messageKey);
                    matched = false;
                }

                if (matched)
                {
                    ApplyMatchedMail(context, mail, modeLabel: "wait_for_condition");
                    return;
                }
            }

            if (DateTime.UtcNow >= deadline)
                throw WorkflowExecutionException.Timeout(node.Id, timeoutMinutes * 60);
            await DelayAsync(deadline, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// since 이후의 메일을 재조회한다. 조회가 실패하면 빈 목록을 돌려준다.
    /// </summary>
    private async Task<IReadOnlyList<WorkflowMailSnapshot>> FetchRecentIncomingAsync(
        DateTime since, string? sender, CancellationToken ct)
    {
        try
        {
            var senderFilter = string.IsNullOrEmpty(sender) ? null : sender;
            // A null result from the query source is turned into an empty list, so callers never
            // see null.
            return await _mailQuery.QueryMailsAsync(
                senderFilter,
                since,
                DateTime.UtcNow,
                FetchLimit,
                ct).ConfigureAwait(false)
                ?? Array.Empty<WorkflowMailSnapshot>();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[TriggerExecutor] 대기 조건 메일 조회 실패");
            AppStatus.Sensors.WorkflowSensor.TriggerFailed("TriggerExecutor", "wait_condition_query", ex, null);
            return Array.Empty<WorkflowMailSnapshot>();
        }
    }

    private static void ApplyMatchedMail(
        WorkflowExecutionContext context, WorkflowMailSnapshot matched, string modeLabel)
    {
        // 이 메일을 트리거 메일로 덮어써, 이후 노드(작성/보내기 등)가 같은 대화로 이어지게 한다.
        var entity = ToEmailSnapshot(context, matched);
        // Replaces the run's trigger mail, so nodes after this one work on the matched mail, not
        // the mail that started the run.
        context.UpdateTriggerEmail(entity);
        context.Store("wait_matched_email_id", entity.Id ?? string.Empty);
        context.Store("wait_matched_sender", matched.Email ?? string.Empty);
        context.Store("wait_matched_subject", matched.Subject ?? string.Empty);
        // The time is the moment of matching in UTC, not the mail's own timestamp.
        context.Store("wait_matched_at", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        Log.Information(
            "[TriggerExecutor] 대기 조건 충족({Mode}): mail={MailId} 제목 {Subject}",
            modeLabel, ViewModels.LogPrivacy.MailTag(entity.Id), ViewModels.LogPrivacy.Shape(matched.Subject));
    }

    private static EmailEntitySnapshot ToEmailSnapshot(
        WorkflowExecutionContext context, WorkflowMailSnapshot mail)
    {
        // 재조회된 메일에는 로컬 UID 가 없으므로 ID 는 폴링 시점의 합성 키를 쓴다.
        return new EmailEntitySnapshot
        {
            Id = "wait-" + Guid.NewGuid().ToString("N"),
            AccountEmail = context.TriggerEmail.AccountEmail,
            Email = mail.Email,
            Sender = mail.Email,
            Subject = mail.Subject,
            Timestamp = mail.Timestamp,
            BodyPlainText = mail.BodyPlainText,
            IsOutgoing = mail.IsOutgoing
        };
    }

    /// <summary>
    /// Waits at most one poll interval and never past the deadline; for example, 12 seconds left
    /// gives a 12-second wait.
    /// </summary>
    private static async Task DelayAsync(DateTime deadline, CancellationToken ct)
    {
        var delay = PollInterval;
        var remaining = deadline - DateTime.UtcNow;
        // Returning at once here lets the loop do one last poll and then hit the deadline check.
        if (remaining <= TimeSpan.Zero)
            return;
        if (remaining < delay)
            delay = remaining;
        await Task.Delay(delay, ct).ConfigureAwait(false);
    }

    private static int ResolveTimeoutMinutes(int? configured)
        => configured is > 0 and var minutes ? minutes : DefaultWaitTimeoutMinutes;
}

/// <summary>
/// TriggerWaitService 판정 로직 중 DB/IMAP/AI 에 의존하지 않는 순수 부분.
/// </summary>
public static class TriggerWaitMatch
{
    /// <summary>
    /// 재조회 합성 ID 대신 발신자 주소 + 제목 + 메일 시각으로 같은 메일을 식별하는 키를 만든다.
    /// </summary>
    public static string MessageIdentity(WorkflowMailSnapshot mail)
    {
        var sender = mail.Email ?? string.Empty;
        var subject = mail.Subject ?? string.Empty;
        // A missing timestamp becomes empty, so mails with the same sender and subject and no time
        // share one key.
        var timestamp = mail.Timestamp?.Ticks.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        return $"{sender}|{subject}|{timestamp}";
    }
}
