using System.Collections.Concurrent;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Starts the mail-triggered workflows (address, organization, AI inbox) when mail arrives: it
/// listens to the bus's mail change batches, keeps to mail above each account's baseline UID (so
/// mail that was there before is never run on), matches every enabled workflow's start node and
/// runs each match once per (workflow, mail).
/// </summary>
public sealed class WorkflowTriggerDispatcher
{
    private const string TriggerSource = "mail_trigger";
    /// <summary>Without a UIDVALIDITY (e.g. a Graph account), mail older than the listening start minus this is old mail.</summary>
    private static readonly TimeSpan NoUidGrace = TimeSpan.FromMinutes(10);

    private readonly WorkflowOrchestrator _orchestrator;
    private readonly WorkflowSessionManager _sessions;
    private readonly Func<Task<IReadOnlyList<WorkflowDefinition>>> _fetchEnabledWorkflows;
    private readonly Func<IReadOnlyList<string>, Task<IReadOnlyList<EmailEntitySnapshot>>> _resolveSnapshots;
    private readonly Func<IReadOnlyList<string>> _linkedAccounts;
    private readonly Func<string, uint?>? _getUidValidity;
    private readonly Func<string, string?>? _getBaselineFolderRole;
    private readonly Func<IReadOnlyCollection<string>, CancellationToken, Task<OrganizationTriggerScope>>? _loadOrganizationScope;
    private readonly Func<IReadOnlyCollection<string>, CancellationToken, Task<IReadOnlyDictionary<string, OrganizationTriggerScope>>>? _loadOrganizationScopeDetailed;
    private readonly Func<EmailEntitySnapshot, CancellationToken, Task>? _getSenderAuth;

    private readonly object _gate = new();
    private readonly ConcurrentDictionary<Task, byte> _inFlight = new();
    /// <summary>Mail ids admitted above the baseline, kept for <see cref="AdmittedFor"/>.</summary>
    private readonly ConcurrentDictionary<string, DateTime> _admitted = new(StringComparer.Ordinal);
    private static readonly TimeSpan AdmittedFor = TimeSpan.FromHours(6);
    private IDisposable? _subscription;
    private CancellationTokenSource _runs = new();
    private DateTime _listeningSince = DateTime.UtcNow;

    public WorkflowTriggerDispatcher(
        WorkflowOrchestrator orchestrator,
        WorkflowSessionManager sessions,
        Func<Task<IReadOnlyList<WorkflowDefinition>>> fetchEnabledWorkflows,
        Func<IReadOnlyList<string>, Task<IReadOnlyList<EmailEntitySnapshot>>> resolveSnapshots,
        Func<IReadOnlyList<string>> linkedAccounts,
        Func<string, uint?>? getUidValidity = null,
        Func<string, string?>? getBaselineFolderRole = null,
        Func<IReadOnlyCollection<string>, CancellationToken, Task<OrganizationTriggerScope>>? loadOrganizationScope = null,
        Func<IReadOnlyCollection<string>, CancellationToken, Task<IReadOnlyDictionary<string, OrganizationTriggerScope>>>? loadOrganizationScopeDetailed = null,
        Func<EmailEntitySnapshot, CancellationToken, Task>? getSenderAuth = null)
    {
        _orchestrator = orchestrator;
        _sessions = sessions;
        _fetchEnabledWorkflows = fetchEnabledWorkflows;
        _resolveSnapshots = resolveSnapshots;
        _linkedAccounts = linkedAccounts;
        _getUidValidity = getUidValidity;
        _getBaselineFolderRole = getBaselineFolderRole;
        _loadOrganizationScope = loadOrganizationScope;
        _loadOrganizationScopeDetailed = loadOrganizationScopeDetailed;
        _getSenderAuth = getSenderAuth;
    }

    /// <summary>Starts listening to arriving mail (a second call while listening does nothing).</summary>
    public void StartListening(EventBus bus)
    {
        lock (_gate)
        {
            if (_subscription is not null) return;
            if (_runs.IsCancellationRequested) _runs = new CancellationTokenSource();
            _listeningSince = DateTime.UtcNow;
            _subscription = bus.On<EmailChangeBatch>().Subscribe(batch => Track(OnBatchAsync(batch, _runs.Token)));
        }
        Log.Information("[TriggerDispatcher] 메일 트리거 수신 시작");
    }

    public void StopListening()
    {
        IDisposable? sub;
        lock (_gate) { sub = _subscription; _subscription = null; }
        if (sub is null) return;
        sub.Dispose();
        Log.Information("[TriggerDispatcher] 메일 트리거 수신 멈춤");
    }

    /// <summary>Sign-out: stops listening and cancels what this dispatcher started.</summary>
    public void ClearAllForLogout()
    {
        StopListening();
        lock (_gate) _runs.Cancel();
        _admitted.Clear();
    }

    /// <summary>Sign-out: cancels the dispatched runs and waits for them to wind down.</summary>
    public async Task StopRunsForLogoutAsync()
    {
        lock (_gate) _runs.Cancel();
        try { await Task.WhenAll(_inFlight.Keys.ToList()).ConfigureAwait(false); }
        catch (Exception ex) { Log.Debug("[TriggerDispatcher] 로그아웃 — 실행 정리 중 예외(무시): {Err}", ex.GetType().Name); }
    }

    private void Track(Task task)
    {
        _inFlight.TryAdd(task, 0);
        task.ContinueWith(t => _inFlight.TryRemove(t, out _), TaskScheduler.Default);
    }

    private async Task OnBatchAsync(EmailChangeBatch batch, CancellationToken ct)
    {
        try
        {
            var ids = batch.Changes
                .Where(c => c.Kind is EmailChangeKind.HeaderInserted or EmailChangeKind.BodyInserted or EmailChangeKind.AiDataUpdated)
                .Select(c => c.EmailId)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (ids.Count == 0 || ct.IsCancellationRequested) return;
            if (!_linkedAccounts().Contains(batch.AccountEmail, StringComparer.OrdinalIgnoreCase)) return;

            var mails = (await _resolveSnapshots(ids).ConfigureAwait(false))
                .Where(m => !m.IsOutgoing && !_sessions.IsOwnSentMessage(m.RfcMessageId))
                .ToList();
            mails = AboveBaseline(batch.AccountEmail, mails);
            if (mails.Count == 0) return;

            var workflows = await _fetchEnabledWorkflows().ConfigureAwait(false);
            if (workflows.Count == 0) return;
            await DispatchAsync(workflows, mails, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[TriggerDispatcher] 메일 트리거 처리 실패 account={Account}", LogPrivacy.MaskEmails(batch.AccountEmail));
        }
    }

    /// <summary>
    /// Keeps the mail above the account's baseline UID and advances it. The first batch of an
    /// account (or the first after a UIDVALIDITY change) sets the baseline (and keeps only recent mail of an account's first).
    /// </summary>
    private List<EmailEntitySnapshot> AboveBaseline(string account, List<EmailEntitySnapshot> mails)
    {
        // The baseline is a UID of the inbox (or all-mail) folder. The other folders count their own UIDs, so
        // mail put there (moved to the trash, say) is neither compared with the baseline nor moves it.
        mails = mails.Where(m => m.FolderRole is null
            or Lanrera.Windows.Mail.FolderClassification.FolderRoles.Inbox
            or Lanrera.Windows.Mail.FolderClassification.FolderRoles.AllMail).ToList();
        var validity = _getUidValidity?.Invoke(account);
        // Without a baseline, mail received before listening started is old mail.
        var since = _listeningSince - NoUidGrace;
        List<EmailEntitySnapshot> Recent() => mails.Where(m => m.Timestamp is null || m.Timestamp.Value.ToUniversalTime() >= since).ToList();
        if (validity is null or 0) return Recent(); // UIDVALIDITY not known (yet)
        var v = validity.Value;
        var maxUid = mails.Count == 0 ? 0 : mails.Max(m => m.Uid);
        var validityChanged = _sessions.ResetBaselineIfValidityChanged(account, v);
        if (validityChanged || _sessions.Baseline(account) is not { } baseline || baseline.Uid == 0)
        {
            // An account's first baseline may be taken on new mail (the first sync's batch came before the
            // UIDVALIDITY was known): that batch runs on the mail received since listening started, as above.
            Log.Information("[TriggerDispatcher] baseline 새로 잡음 — 이 묶음은 {Runs} account={Account} uid={Uid} 폴더={Role}",
                validityChanged ? "실행 안 함" : "최근 메일만 실행",
                LogPrivacy.MaskEmails(account), maxUid, _getBaselineFolderRole?.Invoke(account) ?? "-");
            _sessions.SetBaseline(account, maxUid, v);
            return validityChanged ? new List<EmailEntitySnapshot>() : Recent();
        }
        // Mail admitted as new stays admitted, so its later body / AI updates (an AI-inbox trigger
        // matches only once the AI category is set) still reach the triggers after the baseline moved.
        var fresh = mails.Where(m => m.Uid > baseline.Uid || _admitted.ContainsKey(m.Id)).ToList();
        var now = DateTime.UtcNow;
        foreach (var m in fresh) _admitted[m.Id] = now;
        foreach (var old in _admitted.Where(kv => now - kv.Value > AdmittedFor).Select(kv => kv.Key).ToList())
            _admitted.TryRemove(old, out _);
        if (maxUid > baseline.Uid) _sessions.AdvanceBaseline(account, maxUid, v);
        return fresh;
    }

    private async Task DispatchAsync(IReadOnlyList<WorkflowDefinition> workflows, List<EmailEntitySnapshot> mails, CancellationToken ct)
    {
        var triggers = workflows
            .Select(w => (Workflow: w, Trigger: w.Nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger)))
            .Where(x => x.Trigger is not null)
            .ToList();

        // Sender checks: the SPF/DKIM/DMARC verdict of each mail is looked up before address and organization triggers match.
        if (_getSenderAuth is not null && triggers.Any(t => t.Trigger!.NodeType is WorkflowNodeType.TriggerEmailAddress or WorkflowNodeType.TriggerOrganization))
        {
            foreach (var mail in mails)
            {
                try { await _getSenderAuth(mail, ct).ConfigureAwait(false); }
                catch (Exception ex) { Log.Debug("[TriggerDispatcher] 발신 인증 조회 실패(통과): {Err}", ex.GetType().Name); }
            }
        }

        var scopes = await OrganizationScopesAsync(triggers.Where(t => t.Trigger!.NodeType == WorkflowNodeType.TriggerOrganization)
            .SelectMany(t => TriggerConfigResolveTool.ResolveList(t.Trigger!.Config.TargetOrganizationIds, t.Trigger.Config.TargetOrganizationId))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList(), ct).ConfigureAwait(false);
        ISet<string> Members(IReadOnlyList<string> orgIds) => new HashSet<string>(
            orgIds.SelectMany(id => scopes.TryGetValue(id, out var s) ? s.MemberEmails : Enumerable.Empty<string>())
                .Select(e => e.ToLowerInvariant().Trim()));
        bool DomainMatches(IReadOnlyList<string> orgIds, string domain) => TriggerOrganizationMatchTool.MatchesByDomain(
            Members(orgIds).ToList(),
            orgIds.SelectMany(id => scopes.TryGetValue(id, out var s) ? s.Names : Array.Empty<string>()).ToList(),
            domain);

        foreach (var mail in mails)
        {
            foreach (var (workflow, _) in triggers)
            {
                if (ct.IsCancellationRequested) return;
                if (!TriggerMatcher.Matches(workflow, mail, out var reason, Members, DomainMatches))
                {
                    Log.Verbose("[TriggerDispatcher] 불일치 wf={Wf} mail={Mail}: {Reason}", workflow.Id, LogPrivacy.MailTag(mail.Id), reason);
                    continue;
                }
                if (!_sessions.ShouldExecute(workflow.Id, mail.Id)) continue;
                Log.Information("[TriggerDispatcher] 메일 트리거 실행 wf={Wf} mail={Mail}", workflow.Id, LogPrivacy.MailTag(mail.Id));
                Track(RunAsync(workflow, mail, ct));
            }
        }
    }

    private async Task RunAsync(WorkflowDefinition workflow, EmailEntitySnapshot mail, CancellationToken ct)
    {
        try
        {
            await _orchestrator.ExecuteQueuedAsync(workflow, mail, TriggerSource, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[TriggerDispatcher] 실행 실패 wf={Wf} mail={Mail}", workflow.Id, LogPrivacy.MailTag(mail.Id));
        }
        finally
        {
            _sessions.MarkCompleted(workflow.Id, mail.Id);
        }
    }

    private async Task<IReadOnlyDictionary<string, OrganizationTriggerScope>> OrganizationScopesAsync(IReadOnlyList<string> orgIds, CancellationToken ct)
    {
        var empty = new Dictionary<string, OrganizationTriggerScope>(StringComparer.OrdinalIgnoreCase);
        if (orgIds.Count == 0) return empty;
        try
        {
            if (_loadOrganizationScopeDetailed is not null)
                return new Dictionary<string, OrganizationTriggerScope>(
                    await _loadOrganizationScopeDetailed(orgIds, ct).ConfigureAwait(false), StringComparer.OrdinalIgnoreCase);
            if (_loadOrganizationScope is not null)
            {
                foreach (var id in orgIds)
                    empty[id] = await _loadOrganizationScope(new[] { id }, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[TriggerDispatcher] 조직 범위 조회 실패 — 조직 트리거는 도메인 대조만");
        }
        return empty;
    }
}
