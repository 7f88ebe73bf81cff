using Lanrera.Windows.Calendar;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Calendar-registration management - books the extracted event in the chosen calendar through the
/// application bridge (target resolution via CalendarTargetTool). Standard output keys
/// <see cref="EventIdKey"/>/<see cref="EventTitleKey"/>/<see cref="EventStartKey"/>/<see cref="CreatedKey"/>/<see cref="SkipReasonKey"/>.
/// </summary>
public sealed class CalendarCommitManager : INodeToolManager, IAsyncDisposable, INodeToolOutputKeys<CalendarCommitManager>
{
    /// <summary>등록된 일정 ID (표준 출력).</summary>
    public const string EventIdKey = "calendar_event_id";

    /// <summary>Event title (standard output).</summary>
    public const string EventTitleKey = "calendar_event_title";

    /// <summary>Event start time (standard output).</summary>
    public const string EventStartKey = "calendar_event_start";

    /// <summary>Whether this email created a calendar event in this run (standard output).</summary>
    public const string CreatedKey = "calendar_event_created";

    /// <summary>Reason an event was not created (standard output).</summary>
    public const string SkipReasonKey = "calendar_skip_reason";

    private readonly GoogleCalendarBridge _bridge;

    /// <summary>Bounded backpressure of 4096.</summary>
    public BackpressurePolicy StreamBackpressure => BackpressurePolicy.Bounded(4 * 1024);

    /// <summary>Live tool handles, guarded by the lock.</summary>
    private readonly object _lock = new();
    private readonly List<CalendarCommitManagerToolHandle> _liveHandles = [];

    /// <summary>Constructed with the application bridge injected.</summary>
    public CalendarCommitManager(GoogleCalendarBridge bridge)
    {
        // A null bridge fails at construction instead of on the first commit.
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
    }

    /// <summary>
    /// Resolves the target calendar (raw target, legacy selection, account) against the provider's
    /// calendar list and creates the event there.
    /// </summary>
    public async Task<RemindItem> CommitAsync(
        string title, DateTime startDate, DateTime endDate, bool isAllDay, string? location,
        string provider, string accountEmail, string targetCalendarRaw,
        IReadOnlyList<string>? legacySelected, string? legacyCalendarId, string emailId,
        string? notes, IReadOnlyList<string>? allAccountEmails = null,
        CancellationToken ct = default)
    {
        // The calendar list is fetched lazily through the bridge, only when target resolution
        // needs it. allAccountEmails lets the lookup span accounts other than accountEmail.
        SidebarCalendarItem? resolved = await CalendarTargetTool.ResolveCreateTargetAsync(
            targetCalendarRaw, legacySelected, legacyCalendarId, accountEmail,
            (emails, token) => _bridge.FetchCalendarsAsync(emails, token), allAccountEmails, ct);
        // Always hand the resolved target through; provider failures surface to the caller.
        RemindItem created = await CalendarEventTool.CreateAsync(
            _bridge, title, startDate, endDate, isAllDay, location, notes, emailId, emailSubject: null, senderEmail: null, ct: ct,
            provider: provider, preferredCalendar: resolved);
        return created;
    }

    /// <summary>Acquires a tool handle and tracks it until cancellation.</summary>
    public ValueTask<IToolHandle> AcquireAsync(string toolName)
    {
        // The handle holds no resources; tracking it only lets CancelAsync drop every reference at
        // once.
        CalendarCommitManagerToolHandle handle = new(toolName);
        // AcquireAsync and CancelAsync can run concurrently, and List<T> is not thread-safe.
        lock (_lock)
        {
            _liveHandles.Add(handle);
        }

        return ValueTask.FromResult<IToolHandle>(handle);
    }

    /// <summary>Drops all live handles.</summary>
    public ValueTask CancelAsync()
    {
        lock (_lock)
        {
            // Handles are not released individually; Release does nothing, so clearing the list is
            // all the cleanup there is.
            _liveHandles.Clear();
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Standard output key set of this node.
    /// </summary>
    public static IReadOnlySet<string> PublicOutputKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        EventIdKey,
        EventTitleKey,
        EventStartKey,
        CreatedKey,
        SkipReasonKey,
    };

    /// <summary>
    /// Disposing is the same as cancelling, so it can be called more than once without harm.
    /// </summary>
    public ValueTask DisposeAsync() => CancelAsync();

    private sealed class CalendarCommitManagerToolHandle(string toolName) : IToolHandle
    {
        public string ToolName { get; } = toolName;

        public void Release()
        {
        }
    }
}
