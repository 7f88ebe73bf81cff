/*
 * Builds the state.json object of a diagnostic bundle by running a fixed list of named readers one
 * after another, each limited to FieldTimeout. Every reader gets a shared DiagnosticStateSink,
 * which it can fill with extra data; recentErrors, for example, adds error codes and times. Each
 * reader also gets a token that cancels when either the caller's token or the field's own timer
 * fires. A value that succeeds is serialized under its field name. A field that fails or times out
 * is added to the failed list and collection moves on, while cancellation by the caller stops
 * everything. At the end the sink is sealed, and its workflows, run ids, error codes and errors
 * are returned with the state, the two name lists and the elapsed time.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>
/// 진단 묶음의 state.json — 이름 붙은 항목(<see cref="DiagnosticStateField"/>)을 하나씩 읽어 한 객체로 모은다.
/// 항목 하나가 실패하거나 시간 상한을 넘기면 그 이름만 실패 목록에 두고 나머지는 그대로 싣는다.
/// 값에는 주소·본문·경로를 싣지 않는다(개수·상태·코드만).
/// </summary>
public sealed class DiagnosticStateSnapshot
{
    /// <summary>항목 하나를 기다리는 상한.</summary>
    public static readonly TimeSpan FieldTimeout = TimeSpan.FromSeconds(5);

    private readonly IReadOnlyList<DiagnosticStateField> _fields;

    public DiagnosticStateSnapshot(IServiceProvider? services, string screen)
    {
        // The order of this list is the order in which fields are read and added to state.json.
        // The first three fields only wrap values that are already available, in completed tasks.
        _fields = new List<DiagnosticStateField>
        {
            new("app", (_, _) => Task.FromResult<object>(new
            {
                version = SessionLogHeader.AppVersion,
                os = RuntimeInformation.OSDescription,
                arch = RuntimeInformation.OSArchitecture.ToString(),
                dotnet = Environment.Version.ToString(),
                locale = CultureInfo.CurrentUICulture.Name,
                environment = TelemetryRuntime.TelemetryEnvironment,
            })),
            new("screen", (_, _) => Task.FromResult<object>(new
            {
                current = screen,
                history = TelemetryRuntime.ScreenHistory.Select(v => new { v.Screen, at = v.At.ToString("o", CultureInfo.InvariantCulture) }).ToList(),
            })),
            new("session", (_, _) => Task.FromResult<object>(new
            {
                online = TelemetryRuntime.IsOnline,
                sessionValid = TelemetryRuntime.IsSessionValid,
                accountCount = TelemetryRuntime.AccountCount,
                providers = TelemetryRuntime.AccountProviders,
                tier = TelemetryRuntime.AccountTier,
                diagnosticMode = DiagnosticMode.IsOn,
            })),
            new("recentErrors", (sink, _) =>
            {
                // The window covers the two hours up to now in UTC. At 12:00 UTC, for example,
                // errors from 10:00 to 12:00 are included.
                var now = DateTime.UtcNow;
                var errors = AppErrorObservability.SnapshotRecentErrors(now.AddHours(-2), now);
                foreach (var e in errors)
                    sink.AddError(e.Code, new DateTimeOffset(DateTime.SpecifyKind(e.AtUtc, DateTimeKind.Utc)));
                return Task.FromResult<object>(errors.Select(e => new
                {
                    code = e.Code, stage = e.Stage, level = e.Level, screen = e.Screen, module = e.Module,
                    at = e.AtUtc.ToString("o", CultureInfo.InvariantCulture),
                }).ToList());
            }),
            new("deviceStore", (_, ct) => DeviceStoreCheck.ReadStateAsync(services!, ct)),
            new("mailDuplicates", (_, ct) => DeviceStoreCheck.ReadMailDuplicatesAsync(services, ct)),
        };
    }

    /// <summary>
    /// Lets internal callers supply their own field list. The assembly attribute in
    /// TestVisibility.cs opens internals to the test project.
    /// </summary>
    internal DiagnosticStateSnapshot(IReadOnlyList<DiagnosticStateField> fields) => _fields = fields;

    /// <summary>모든 항목을 읽는다 — 항목마다 <see cref="FieldTimeout"/> 안에서.</summary>
    public async Task<DiagnosticStateResult> CollectAsync(CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var sink = new DiagnosticStateSink();
        var state = new JsonObject();
        var names = new List<string>();
        var failed = new List<string>();
        foreach (var field in _fields)
        {
            // The caller's cancellation is checked between fields, as well as inside each read.
            ct.ThrowIfCancellationRequested();
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels after FieldTimeout or when the caller cancels, whichever
            // comes first.
            limit.CancelAfter(FieldTimeout);
            try
            {
                var read = field.Read(sink, limit.Token);
                // The race against a delay of the same length also ends the wait for a reader that
                // ignores its token. If the delay finishes first, the TimeoutException puts this
                // field in the failed list.
                var done = await Task.WhenAny(read, Task.Delay(FieldTimeout, ct)).ConfigureAwait(false);
                if (done != read) throw new TimeoutException();
                // By this point `read` has already completed, so awaiting it again only unwraps
                // its value or rethrows its exception. The value is serialized with the default
                // serializer options.
                state[field.Name] = JsonSerializer.SerializeToNode(await read.ConfigureAwait(false));
                names.Add(field.Name);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                failed.Add(field.Name);
                Log.Debug("[문제 보고] 상태 항목을 못 읽음 — {Field} · {Error}", field.Name, ex.GetType().Name);
            }
        }
        // Sealed only after every field has run, so the sink's collected lists are complete when
        // they are returned.
        sink.Seal();
        return new DiagnosticStateResult(state, names, failed, sink.Workflows, sink.RunIds, sink.ErrorCodes,
            sw.ElapsedMilliseconds, sink.Errors);
    }
}
