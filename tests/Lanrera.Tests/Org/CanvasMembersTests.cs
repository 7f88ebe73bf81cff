/*
 * Checks that an organisation created on the network canvas keeps its members across a restart.
 * The test seeds three inbox mails from different senders into a temporary per-account store. It
 * runs the contact sync over those mails and creates the organisation from the three addresses. It
 * then reads memberships through a new PersistenceController and NetworkCanvasStore over the same
 * folder. The sync runs before CreateOrganizationAsync, so the senders have been processed into
 * contacts by then.
 */
using Lanrera.Windows.Core;
using Lanrera.Windows.Models;
using Lanrera.Windows.NetworkCanvas;
using Xunit;

namespace Lanrera.Tests.Org;

/// <summary>An organisation made on the network canvas keeps its members when the app starts again.</summary>
public class CanvasMembersTests
{
    [Fact]
    public async Task Organisation_made_on_the_canvas_lists_its_members_with_it_after_a_restart()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanrera-canvas-" + Guid.NewGuid().ToString("N"));
        var persistence = new PersistenceController(new AppPaths(dir), new EventBus(), null!);
        var t = new DateTime(2026, 2, 1, 9, 0, 0, DateTimeKind.Utc);
        string[] people = ["a@partner.example", "b@partner.example", "c@partner.example"];
        await using (var db = persistence.OpenStoreFor("me@x.com").Create())
        {
            db.Emails.AddRange(people.Select((p, i) => new EmailEntity { Id = i.ToString(), AccountEmail = "me@x.com", Email = p, FolderRole = "inbox", Timestamp = t }));
            await db.SaveChangesAsync();
        }
        await new NetworkContactSync(persistence, null!).SyncAsync(["me@x.com"], false);
        var created = await new NetworkCanvasStore(persistence).CreateOrganizationAsync("me@x.com", "Partners", people);

        // A new start reads the same store through new parts.
        var reopened = new NetworkCanvasStore(new PersistenceController(new AppPaths(dir), new EventBus(), null!));
        var memberships = await reopened.ListMembershipsAsync("me@x.com");
        Assert.Equal(3, memberships.Count);
        // Every membership must point at the same organisation, by name and by id; the id is
        // compared as a string.
        Assert.All(memberships, m => Assert.Equal(("Partners", created!.Id), (m.Organization?.Name, m.Organization?.Id.ToString())));
        // Order sorts the addresses, and people is already in ascending order.
        Assert.Equal(people, memberships.Select(m => m.Contact!.PrimaryEmail).Order());
    }
}
