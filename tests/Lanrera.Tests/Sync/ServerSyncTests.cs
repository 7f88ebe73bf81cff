/*
 * Runs the workflow sync and problem report clients end to end against a server, through a
 * signed-in app container. Each test signs in a new random user with SignedInAsync and ends in a
 * finally with EndAsync, which clears the session token and then disposes the host. The sync tests
 * build one or two device stores with DeviceAsync, create a workflow locally, then check
 * WorkflowSyncQueue and the server's copy. The report test builds, saves, uploads and deletes a
 * diagnostic bundle.
 */
using Lanrera.Windows.AppStatus.Diagnostics;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;
using LanreraServer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Lanrera.Tests;

/// <summary>
/// The program's server clients (workflow sync, problem report) against the stand-in server, signed in through the
/// program's own sign-in (ProgramSignIn). In the SignIn collection: the session token is kept in the app's data folder.
/// </summary>
[Collection("SignIn")]
public sealed class ServerSyncTests
{
    /// <summary>The app's container signed in as a fresh user; the token is cleared when the test ends.</summary>
    private static async Task<(IHost Host, string Email)> SignedInAsync(string prefix)
    {
        var host = ProgramSignIn.NewHost();
        // The prefix and 32 hex digits are cut to 14 characters before the domain is added. For
        // example, "sync" keeps 10 random hex digits and "refused" keeps 7.
        var email = $"{prefix}{Guid.NewGuid():N}"[..14] + "@example.com";
        var (signedIn, detail) = await ProgramSignIn.RunAsync(host.Services, email);
        Assert.True(signedIn, detail);
        return (host, email);
    }

    private static async Task EndAsync(IHost host)
    {
        // The token is kept in the app's data folder, which the whole SignIn collection shares, so
        // it is cleared before the host is disposed and is not left for the next test.
        host.Services.GetRequiredService<SessionTokenManager>().ClearToken();
        await Task.Yield();
        host.Dispose();
    }

    /// <summary>A fresh data folder's workflow store, opened for the account, with a sync service of the host's session.</summary>
    private static async Task<(WorkflowPersistenceController Store, WorkflowSyncService Sync)> DeviceAsync(IServiceProvider sp, string email)
    {
        // Each call gets its own randomly named data folder. A second call therefore acts as a
        // separate device with an empty store, while it shares the host's signed-in session.
        var factory = new AccountWorkflowDbFactory(new AppPaths(Path.Combine(Path.GetTempPath(), "lanrera-sync-" + Guid.NewGuid().ToString("N"))));
        var store = new WorkflowPersistenceController(factory);
        await store.OpenAccountAsync(email);
        var sync = new WorkflowSyncService(sp.GetRequiredService<ApiClient>(), sp.GetRequiredService<SessionTokenManager>(),
            new EventBus(), store, factory);
        sync.EnsureStarted();
        return (store, sync);
    }

    private static WorkflowDefinition Workflow(string name)
    {
        var wf = WorkflowCoreTests.Chain(WorkflowCoreTests.Node(WorkflowNodeType.TriggerManual), WorkflowCoreTests.ManualCompose());
        wf.Name = name;
        return wf;
    }

    [Fact]
    public async Task A_saved_workflow_reaches_the_server_and_a_fresh_data_folder_gets_it_back()
    {
        var (host, email) = await SignedInAsync("sync");
        try
        {
            var (first, _) = await DeviceAsync(host.Services, email);
            var wf = Workflow("Weekly report");
            Assert.True(await first.CreateWorkflowAsync(wf));
            var key = AppPaths.NormalizeAccountKey(email);
            // Uploading happens in the background. The loop polls up to 100 times at 50 ms, about
            // five seconds, until the queue no longer holds the workflow; the assert below fails
            // if it still does.
            for (var i = 0; i < 100 && WorkflowSyncQueue.HasPending(wf.Id, key); i++) await Task.Delay(50);
            Assert.False(WorkflowSyncQueue.HasPending(wf.Id, key));

            var (second, secondSync) = await DeviceAsync(host.Services, email);
            // The second device starts empty and must pull the workflow from the server, so it
            // polls on the same five-second budget before it reads the workflow back by id.
            for (var i = 0; i < 100 && (await second.FetchAllWorkflowsAsync()).Count == 0; i++) await Task.Delay(50);
            var back = await second.FetchWorkflowAsync(wf.Id);
            Assert.NotNull(back);
            Assert.Equal("Weekly report", back.Name);
            Assert.Equal(wf.Nodes.Select(n => n.NodeType), back.Nodes.Select(n => n.NodeType));
        }
        finally { await EndAsync(host); }
    }

    [Fact]
    public async Task A_workflow_the_server_refuses_stays_in_the_queue()
    {
        var (host, email) = await SignedInAsync("refused");
        try
        {
            var (store, sync) = await DeviceAsync(host.Services, email);
            // The server ends the session: every sync call is refused (401).
            Assert.True(StubStore.EndSession(host.Services.GetRequiredService<SessionTokenManager>().CurrentToken));
            var wf = Workflow("Refused");
            Assert.True(await store.CreateWorkflowAsync(wf));
            // With the session ended, a forced retry gets only refusals, so the workflow has to
            // remain pending and must not be dropped.
            await sync.RetryPendingAsync();
            Assert.True(WorkflowSyncQueue.HasPending(wf.Id, AppPaths.NormalizeAccountKey(email)));
        }
        finally { await EndAsync(host); }
    }

    [Fact]
    public async Task With_sync_workflows_off_no_workflow_goes_to_or_comes_from_the_server()
    {
        var (host, email) = await SignedInAsync("nosync");
        // The sync service never receives this view model, yet the setting changes what the
        // service does, so the value is shared state beyond this instance. The finally block sets
        // it back to true for the other tests.
        var settings = new Lanrera.Windows.Views.Settings.GeneralSettingsViewModel { WorkflowSyncEnabled = false };
        try
        {
            var (store, sync) = await DeviceAsync(host.Services, email);
            var wf = Workflow("Kept here");
            Assert.True(await store.CreateWorkflowAsync(wf));
            await sync.RetryPendingAsync();
            Assert.True(WorkflowSyncQueue.HasPending(wf.Id, AppPaths.NormalizeAccountKey(email)));
            // While sync is off, reading the server's list answers null and no list is returned.
            Assert.Null(await sync.FetchServerAsync());

            // Turned on again, what was held goes up.
            settings.WorkflowSyncEnabled = true;
            await sync.RetryPendingAsync();
            // After sync is turned back on, a retry uploads the held workflow. The fetch result is
            // a nullable struct, so it is unwrapped through Value.
            Assert.Contains((await sync.FetchServerAsync())!.Value.Workflows, w => w.Id == wf.Id);
        }
        finally
        {
            settings.WorkflowSyncEnabled = true;
            await EndAsync(host);
        }
    }

    [Fact]
    public async Task A_problem_report_bundle_is_stored_by_the_server()
    {
        var (host, _) = await SignedInAsync("report");
        try
        {
            var root = Path.Combine(Path.GetTempPath(), "lanrera-report-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "logs"));
            // One captured time drives the log file's name, the log line's timestamp one minute
            // earlier, and the builder's clock, so all three agree.
            var now = DateTimeOffset.Now;
            await File.WriteAllTextAsync(Path.Combine(root, "logs", $"{now:yyyyMMdd}.log"),
                $"[{now.AddMinutes(-1):HH:mm:ss.fff} INF] mail sync stalled\n");
            var builder = new DiagnosticBundleBuilder(Path.Combine(root, "logs"), Path.Combine(root, "reports"), null, () => now);
            // Begin, ComposeAsync and Save run in that order. The saved result supplies the zip
            // path, which the upload sends together with the draft's id and manifest bytes.
            builder.Begin("settings", DiagnosticReportOrigin.Settings, null);
            var draft = await builder.ComposeAsync(new DiagnosticBundleOptions { Description = "Sync stops after an hour" });
            var saved = builder.Save(draft);
            Assert.NotNull(saved.ZipPath);

            var uploader = new DiagnosticReportUploader(host.Services.GetRequiredService<ApiClient>());
            var result = await uploader.UploadAsync(draft.ReportId, draft.ManifestBytes, saved.ZipPath);

            Assert.Equal(DiagnosticUploadStatus.Stored, result.Status);
            // The server answers with the client's own report id and does not assign a new one.
            Assert.Equal(draft.ReportId, result.ServerReportId);
            // The server holds it as this user's: the user's own delete finds it.
            Assert.Equal(DiagnosticDeleteStatus.Deleted, await uploader.DeleteAsync(draft.ReportId));
        }
        finally { await EndAsync(host); }
    }
}
