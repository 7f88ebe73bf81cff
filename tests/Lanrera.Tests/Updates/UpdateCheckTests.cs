/*
 * Runs one menu-started update check with the manager, gate and orchestrator wired to a shared
 * bus. The test build is not an installed one, so the check must answer UpdateNotFound with reason
 * "notInstalled" and leave the orchestrator in Succeeded.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Lanrera.Windows.Core;
using Lanrera.Windows.UpdateKit;
using Microsoft.Extensions.Logging.Abstractions;
using Velopack;
using Xunit;

namespace Lanrera.Tests;

/// <summary>The update check as the app joins it (manager, gate, orchestrator on one bus), after Velopack's start hook.</summary>
public sealed class UpdateCheckTests
{
    [Fact]
    public async Task Menu_check_of_a_build_that_is_not_installed_answers_no_update()
    {
        VelopackApp.Build().Run();
        var bus = new EventBus();
        using var manager = new VelopackUpdateManager(new UpdatePolicy(), bus, NullLoggerFactory.Instance);
        _ = new UpdateCheckGate(manager, bus, NullLoggerFactory.Instance);
        var orchestrator = new UpdateOrchestrator(manager, bus, NullLoggerFactory.Instance);
        // The subscription is made before the check starts, so the answer cannot be missed. The
        // ten-second timeout makes a silent bus fail the test instead of hanging it.
        var answer = bus.On<UpdateNotFound>().FirstAsync().Timeout(TimeSpan.FromSeconds(10)).ToTask();

        manager.Configure();
        Assert.True(manager.IsReadyForChecks);
        manager.CheckForUpdatesFromMenu();

        Assert.Equal("notInstalled", (await answer).Reason);
        Assert.Equal(UpdateOrchestrator.UpdatePhase.Succeeded, orchestrator.Phase);
    }
}
