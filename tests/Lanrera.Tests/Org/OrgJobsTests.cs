using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Lanrera.Tests.Org;

/// <summary>
/// The organisation, network and hosted-domain jobs through the program's own clients (from the app's container)
/// against the stand-in server, signed in through the program's own sign-in (ProgramSignIn).
/// </summary>
[Collection("SignIn")]
public class OrgJobsTests
{
    /// <summary>The app's container signed in as a fresh user; the token is cleared when the test ends.</summary>
    private static async Task<(IHost Host, string Email)> SignedInAsync(string prefix)
    {
        // The container is built but not started; the sign-in below works on its services
        // directly.
        var host = ProgramSignIn.NewHost();
        // Worked example: "owner" plus a 32-hex-digit Guid is 37 characters, cut to the first 14,
        // so "owner" and 9 hex digits; the local part stays 14 characters long for any prefix
        // shorter than that.
        var email = $"{prefix}{Guid.NewGuid():N}"[..14] + "@example.org";
        var (signedIn, detail) = await ProgramSignIn.RunAsync(host.Services, email);
        // Detail carries the start failure or the LoginFailed reason, so a failed sign-in shows
        // why in the assertion message.
        Assert.True(signedIn, detail);
        return (host, email);
    }

    private static void End(params IHost[] hosts)
    {
        foreach (var host in hosts)
        {
            // The token is cleared before the dispose, which waits at most 5 s.
            host.Services.GetRequiredService<SessionTokenManager>().ClearToken();
            host.Dispose();
        }
    }

    [Fact]
    public async Task Owner_creates_an_org_and_invites_an_address_whose_user_sees_and_accepts_it()
    {
        var (ownerHost, _) = await SignedInAsync("owner");
        var (inviteeHost, inviteeEmail) = await SignedInAsync("invitee");
        var owner = ownerHost.Services.GetRequiredService<OrgApiClient>();
        var invitee = inviteeHost.Services.GetRequiredService<OrgApiClient>();
        try
        {
            var created = await owner.CreateAsync("Acme");
            // A value that is not an address is refused with 422 before the real invite is made,
            // so the invitee ends up with exactly one pending invite.
            var mistake = await Assert.ThrowsAsync<OrgApiException>(() => owner.InviteAsync(created.Org.OrgId, "not-an-address", "member"));
            Assert.Equal(422, mistake.StatusCode);
            // The address goes out upper-cased, yet the invitee still finds the invite and the
            // member list shows it in lower case, so addresses are matched without regard to case.
            var invite = await owner.InviteAsync(created.Org.OrgId, inviteeEmail.ToUpperInvariant(), "member");

            var pending = Assert.Single((await invitee.GetPendingForMeAsync()).Invites);
            Assert.Equal(("Acme", invite.InviteId), (pending.OrgName, pending.InviteId));
            // Accepting by id returns the org the invite belonged to.
            Assert.Equal(created.Org.OrgId, (await invitee.AcceptInviteByIdAsync(pending.InviteId)).OrgId);

            var members = (await owner.GetMembersAsync(created.Org.OrgId)).Members;
            // The owner is listed first and the accepted member second, which is why members[1] is
            // the invitee.
            Assert.Equal(["owner", "member"], members.Select(m => m.Role));
            Assert.Equal(inviteeEmail, members[1].Email);
            // Once accepted, the invite is no longer pending and the invitee belongs to exactly
            // one org, as a member.
            Assert.Empty((await invitee.GetPendingForMeAsync()).Invites);
            Assert.Equal("member", Assert.Single((await invitee.GetMineAsync()).Organizations).MyRole);
        }
        finally { End(ownerHost, inviteeHost); }
    }

    [Fact]
    public async Task Confirmed_org_pushed_from_the_canvas_comes_back_on_pull_and_leaves_a_tombstone_when_deleted()
    {
        var (host, _) = await SignedInAsync("canvas");
        var sync = host.Services.GetRequiredService<ConfirmedOrgSync>();
        try
        {
            // The org id is chosen by the client, not by the server.
            var orgId = Guid.NewGuid().ToString();

            // The second address is mixed case; the pull returns it lower-cased.
            Assert.True(await sync.PushCreatedAsync(orgId, "Partners", "suppliers", ["a@partner.example", "B@partner.example"]));
            var org = Assert.Single((await sync.PullAsync())!.Organizations!);
            Assert.Equal(("Partners", "suppliers"), (org.Name, org.Description));
            Assert.Equal(["a@partner.example", "b@partner.example"], org.MemberEmails!);

            // After the delete, the pull has no live org left but holds a tombstone carrying the
            // same id.
            Assert.True(await sync.PushDeletedAsync(orgId, "Partners"));
            var pulled = (await sync.PullAsync())!;
            Assert.Empty(pulled.Organizations!);
            Assert.Equal(orgId, Assert.Single(pulled.Tombstones!).OrgId);
        }
        finally { End(host); }
    }

    [Fact]
    public async Task Mailbox_on_a_managed_domain_is_created_and_making_it_again_asks_before_resetting_its_password()
    {
        var (host, _) = await SignedInAsync("hosting");
        var hosting = host.Services.GetRequiredService<HostingApiClient>();
        try
        {
            // A random label, "t" plus 7 hex digits, under lanrera.example keeps each run's domain
            // new.
            var domain = $"t{Guid.NewGuid():N}"[..8] + ".lanrera.example";

            var registered = await hosting.RegisterDomainAsync(domain);
            // This domain comes back managed and already verified, yet it still lists its
            // ownership TXT record.
            Assert.True(registered.Managed && registered.Verified);
            Assert.Contains(registered.DnsRecords, r => r.Purpose == "ownership" && r.Type == "TXT");
            var mailbox = await hosting.CreateMailboxAsync(domain, "Team");
            // The local part "Team" comes back lower-cased in the mailbox address.
            Assert.Equal("team@" + domain, mailbox.Email);

            var asked = false;
            // Making "team" again hits the existing mailbox: the confirm callback runs, and
            // declining it makes the client throw with ConfirmDeclined set instead of resetting
            // anything.
            var again = await Assert.ThrowsAsync<HostingApiException>(() => hosting.CreateMailboxAsync(domain, "team", default, _ =>
            {
                asked = true;
                return Task.FromResult(false);
            }));
            Assert.True(asked && again.ConfirmDeclined);

            // Confirmed, the server's confirm number goes with the same request and a new password comes back.
            var reset = await hosting.CreateMailboxAsync(domain, "team", default, _ => Task.FromResult(true));
            // The address stays the same and the password changes, so the confirmed call resets
            // the existing mailbox rather than making a second one.
            Assert.Equal(mailbox.Email, reset.Email);
            Assert.NotEqual(mailbox.Password, reset.Password);
        }
        finally { End(host); }
    }

    [Fact]
    public async Task Hosted_step_enables_next_as_the_address_is_typed_and_registers_the_domain()
    {
        var (host, _) = await SignedInAsync("wizard");
        try
        {
            var wizard = host.Services.GetRequiredService<CustomEmailWizardViewModel>();
            var changed = new List<string?>();
            // Property names are recorded so the test can check that typing the address raises
            // CanProvisionHosted.
            wizard.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            wizard.HostDomain = $"w{Guid.NewGuid():N}"[..8] + ".example.org";
            wizard.HostLocalpart = "team";
            Assert.Contains(nameof(CustomEmailWizardViewModel.CanProvisionHosted), changed);
            Assert.True(wizard.RegisterHostedDomainCommand.CanExecute(null));

            // The command finishes here, so the step can be read at once.
            await wizard.RegisterHostedDomainCommand.ExecuteAsync(null);
            // A domain of the user's own is not verified yet: its DNS records are shown.
            Assert.Equal(WizardStep.DnsSetup, wizard.Step);
            Assert.Contains(wizard.DnsRecords, r => r.Purpose == "ownership");
        }
        finally { End(host); }
    }

    [Fact]
    public async Task Owner_removes_a_member_from_the_organisation_section()
    {
        var (ownerHost, _) = await SignedInAsync("owner");
        var (memberHost, memberEmail) = await SignedInAsync("member");
        var previous = UserPrompt.Presenter;
        try
        {
            var owner = ownerHost.Services.GetRequiredService<OrgApiClient>();
            var member = memberHost.Services.GetRequiredService<OrgApiClient>();
            var created = await owner.CreateAsync("Acme");
            var invite = await owner.InviteAsync(created.Org.OrgId, memberEmail, "member");
            // The member joins through an accepted invite, so the owner's section lists them as
            // removable.
            await member.AcceptInviteByIdAsync(invite.InviteId);

            var section = ownerHost.Services.GetRequiredService<SettingsViewModel>().Org;
            // LoadAsync fills the section's member list from the server as the owner.
            await section.LoadAsync();
            var row = Assert.Single(section.Members, m => m.Email == memberEmail);
            Assert.True(row.CanRemove);

            UserPrompt.Presenter = (_, _, _, _) => 0; // the user confirms the removal
            await section.RemoveMemberCommand.ExecuteAsync(row);

            Assert.Null(section.ActionError);
            Assert.DoesNotContain(section.Members, m => m.Email == memberEmail);
            // The removal shows on both sides: it is gone from the owner's section and from the
            // member's own list of orgs.
            Assert.Empty((await member.GetMineAsync()).Organizations);
        }
        finally
        {
            // The earlier presenter is put back before the hosts end, so later tests do not get
            // this one.
            UserPrompt.Presenter = previous;
            End(ownerHost, memberHost);
        }
    }
}
