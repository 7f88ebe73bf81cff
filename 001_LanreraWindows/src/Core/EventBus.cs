/*
 * Carries app events through one Rx subject: Publish pushes an event to its current subscribers,
 * and On filters the stream by event type. Email changes go first to an EmailChangeHub, which
 * groups them per account and hands each group back to Publish as a batch.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Lanrera.Windows.Core;

public sealed class EventBus : IDisposable
{
    /// <summary>
    /// A plain Subject keeps no history, so a subscriber attached later never sees earlier events.
    /// </summary>
    private readonly Subject<AppEvent> _subject = new();
    private readonly EmailChangeHub _emailChanges;

    public EventBus()
    {
        _emailChanges = new EmailChangeHub(
            batch => Publish(batch));
    }

    // 메일 한 건의 바뀜을 알린다 — 계정별 묶음으로 모였다가 나간다.
    public void ReportEmailChange(string accountEmail, EmailChangeKind kind, string emailId)
        => _emailChanges.Report(accountEmail, kind, emailId);

    // 여러 건의 바뀜을 한 번에 알린다.
    public void ReportEmailChanges(string accountEmail,
        IEnumerable<(EmailChangeKind Kind, string Id)> changes)
        => _emailChanges.ReportMany(accountEmail, changes);

    // 모아둔 묶음을 창을 기다리지 않고 곧장 낸다.
    public void FlushEmailChanges() => _emailChanges.Flush();

    public void Publish<T>(T evt) where T : AppEvent => _subject.OnNext(evt);

    /// <summary>
    /// OfType skips events of other types.
    /// </summary>
    public IObservable<T> On<T>() where T : AppEvent => _subject.OfType<T>();

    public IObservable<AppEvent> AllEvents => _subject.AsObservable();

    public void Dispose()
    {
        // The hub is closed first, so it stops taking changes and drops what it holds before the
        // subject completes.
        _emailChanges.Dispose();
        _subject.OnCompleted();
        _subject.Dispose();
    }
}

public abstract record AppEvent;

public sealed record InitialImapSyncCompleted(string AccountEmail) : AppEvent;

public sealed record InitialSyncAllAccountsFailed(int FailedCount) : AppEvent;

public sealed record PreAiEmailsReceived(string AccountEmail, int Count) : AppEvent;

public sealed record CredentialRecovered(string AccountEmail) : AppEvent;

public sealed record LoginCompleted(string AccountEmail) : AppEvent;
public sealed record LoginFailed(string Reason) : AppEvent;

public sealed record EmailLinkCompleted(string AccountEmail, bool IsNewAccount = false) : AppEvent;

public sealed record SharedAccountLinked(string AccountEmail, string Provider) : AppEvent;
