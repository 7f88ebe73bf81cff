/*
 * Tests view-model logic without a UI: the close behaviour read from settings JSON, the
 * custom-email wizard's enablement checks, and the tour's step lists and state machine. The wizard
 * is built with null services and a new EventBus, and only its input checks are used.
 */
using Lanrera.Windows.Core;
using Lanrera.Windows.Views.Settings;
using Lanrera.Windows.Views.Tour;
using Lanrera.Windows.WorkflowEngine.Core;
using Xunit;

namespace Lanrera.Tests;

public class OtherViewModelTests
{
    // ── settings that persist and read back ──

    [Fact]
    public void Quit_on_close_reads_the_saved_key_and_infers_it_for_files_written_before_the_key()
    {
        // When QuitOnLastWindowClosed is present, its value wins over CloseBehaviorAskEveryTime.
        Assert.True(GeneralSettingsViewModel.ResolveQuitOnClose("{\"QuitOnLastWindowClosed\":true,\"CloseBehaviorAskEveryTime\":true}"));
        Assert.False(GeneralSettingsViewModel.ResolveQuitOnClose("{\"QuitOnLastWindowClosed\":false,\"CloseBehaviorAskEveryTime\":false}"));
        // An older file has only CloseBehaviorAskEveryTime: asking every time means "do not quit".
        Assert.False(GeneralSettingsViewModel.ResolveQuitOnClose("{\"CloseBehaviorAskEveryTime\":true}"));
        // Without the newer key, not asking every time is read as quitting.
        Assert.True(GeneralSettingsViewModel.ResolveQuitOnClose("{\"CloseBehaviorAskEveryTime\":false}"));
        // Unreadable content falls back to the default (false).
        Assert.False(GeneralSettingsViewModel.ResolveQuitOnClose(""));
        Assert.False(GeneralSettingsViewModel.ResolveQuitOnClose("{not json"));
    }

    // ── the custom-email wizard's input checks ──

    private static CustomEmailWizardViewModel Wizard() => new(null!, null!, new EventBus(), null!);

    [Fact]
    public void Hosted_address_needs_a_domain_and_a_bare_local_part()
    {
        var vm = Wizard();
        vm.HostDomain = "example.org";
        // With a domain but no local part yet, the address cannot be provisioned.
        Assert.False(vm.CanProvisionHosted);
        vm.HostLocalpart = "team@example.org";
        // A local part that contains "@" is rejected; only the bare name before the domain is
        // accepted.
        Assert.False(vm.CanProvisionHosted);
        vm.HostLocalpart = " team ";
        // Surrounding spaces are trimmed, so " team " counts, and the preview joins it to the
        // domain.
        Assert.True(vm.CanProvisionHosted);
        Assert.Equal("team@example.org", vm.HostedAddressPreview);
    }

    [Fact]
    public void Imap_connect_uses_the_password_of_the_current_step_and_needs_both_servers()
    {
        var vm = Wizard();
        vm.Step = WizardStep.Other;
        vm.Email = "me@example.org";
        vm.GmailPassword = "from-the-gmail-screen";
        vm.ImapHost = "imap.example.org";
        vm.SmtpHost = "smtp.example.org";
        // The Gmail screen's password does not count on the "other mail" screen.
        Assert.False(vm.CanConnectImap);
        // OtherPassword is the password that counts on the Other step.
        vm.OtherPassword = "secret";
        Assert.True(vm.CanConnectImap);
        // A whitespace-only SMTP host counts as missing.
        vm.SmtpHost = " ";
        Assert.False(vm.CanConnectImap);

        vm.Step = WizardStep.Gmail;
        // On the Gmail step, the GmailPassword set earlier now counts, so the check passes while
        // an email is present.
        Assert.True(vm.CanConnectGmail);
        vm.Email = "";
        // An empty email alone is enough to block the Gmail connect.
        Assert.False(vm.CanConnectGmail);
    }

    // ── the tour's steps ──

    [Fact]
    public void Basic_tutorial_steps_are_numbered_in_order_and_the_tracked_steps_wait()
    {
        var steps = BasicWorkflowTutorial.BuildSteps();
        // Ids run from 0 upward, without gaps, in list order.
        Assert.Equal(Enumerable.Range(0, steps.Count), steps.Select(s => s.Id));
        Assert.All(steps, s => Assert.StartsWith("basicTutorial.", s.TitleKey));
        // The opening step waits for nothing.
        Assert.Null(steps[0].WaitKey);
        var run = steps.Single(s => s.TitleKey == "basicTutorial.run.title");
        // The run step points at the run-once control and waits for runOk before it moves on.
        Assert.Equal("workflowRunOnce", run.TargetKey);
        Assert.Equal("runOk", run.WaitKey);
    }

    [Fact]
    public void Node_tutorial_steps_focus_the_node_and_continue_the_numbering()
    {
        // Steps for a compose-mail node continue the numbering from firstId 5, and each one
        // focuses the given node id.
        var steps = NodeTutorialSteps.ForNode(WorkflowNodeType.ActionComposeMail, "node-7", firstId: 5);
        Assert.NotEmpty(steps);
        Assert.Equal(Enumerable.Range(5, steps.Count), steps.Select(s => s.Id));
        Assert.All(steps, s => Assert.Equal("node-7", s.FocusNodeId));
        Assert.Equal("workflowTutorialCard", steps[0].TargetKey);
    }

    [Fact]
    public void A_waiting_step_moves_on_when_satisfied_and_the_last_step_closes_the_tour()
    {
        var state = new TourState();
        var entered = new List<int>();
        var dismissed = 0;
        // OnStepChanged fires on every step entered, including the first one from Start, which is
        // how entered ends up as 0, 1, 2.
        state.OnStepChanged += s => entered.Add(s.Id);
        state.OnDismiss += () => dismissed++;
        // Step 1 has a WaitKey, so reaching it sets IsWaiting until Satisfy is called.
        state.Start(new[]
        {
            new TourStep(0, "", "i", "t0", "b0"),
            new TourStep(1, "a", "i", "t1", "b1", WaitKey: "done"),
            new TourStep(2, "b", "i", "t2", "b2"),
        });
        Assert.True(state.IsVisible);
        Assert.True(state.IsFirst);
        state.Next();
        Assert.True(state.IsWaiting);
        // Satisfy clears the wait and advances to step 2, the last one, without a Next call, which
        // is why entered already holds 2.
        state.Satisfy();
        Assert.False(state.IsWaiting);
        Assert.True(state.IsLast);
        Assert.Equal(new[] { 0, 1, 2 }, entered);
        // Next on the last step ends the tour: it is hidden, marked completed and dismissed once.
        state.Next();
        Assert.False(state.IsVisible);
        Assert.True(state.IsCompleted);
        Assert.Equal(1, dismissed);
    }
}
