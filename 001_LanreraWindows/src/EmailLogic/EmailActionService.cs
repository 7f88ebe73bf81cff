/*
 * Changes the state of one IMAP message: it marks it read or unread, flags or unflags it, or moves
 * it to another folder. Each public method opens its own connection through the factory and finds
 * folders by role with FindFolderAsync. It then opens the source folder read-write and acts on the
 * message by its UID. The client is disposed when the method returns, so no connection is kept
 * between calls.
 */
using MailKit;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Imap.Sync;

namespace Lanrera.Windows.EmailLogic;

public sealed class EmailActionService
{
    private readonly LanreraImapClientFactory _factory;

    public EmailActionService(LanreraImapClientFactory factory)
        => _factory = factory;

    public async Task SetReadAsync(string email, string host, int port,
        string folderRole, long uid, bool read, CancellationToken ct = default)
    {
        using var client = await _factory.ConnectAsync(email, host, port, ct);
        var folder = await FindFolderAsync(client, folderRole, ct);
        await folder.OpenAsync(MailKit.FolderAccess.ReadWrite, ct);
        // IMAP UIDs are 32-bit, so the stored long is narrowed to uint to build MailKit's
        // UniqueId.
        var uniqueId = new MailKit.UniqueId((uint)uid);

        // Passing true as the silent argument tells the server not to send back the updated flags,
        // since this method does not read them.
        if (read)
            await folder.AddFlagsAsync(uniqueId,
                MailKit.MessageFlags.Seen, true, ct);
        else
            await folder.RemoveFlagsAsync(uniqueId,
                MailKit.MessageFlags.Seen, true, ct);
    }

    public async Task SetFlaggedAsync(string email, string host, int port,
        string folderRole, long uid, bool flagged, CancellationToken ct = default)
    {
        using var client = await _factory.ConnectAsync(email, host, port, ct);
        var folder = await FindFolderAsync(client, folderRole, ct);
        await folder.OpenAsync(MailKit.FolderAccess.ReadWrite, ct);
        var uniqueId = new MailKit.UniqueId((uint)uid);

        if (flagged)
            await folder.AddFlagsAsync(uniqueId,
                MailKit.MessageFlags.Flagged, true, ct);
        else
            await folder.RemoveFlagsAsync(uniqueId,
                MailKit.MessageFlags.Flagged, true, ct);
    }

    public async Task MoveAsync(string email, string host, int port,
        string fromRole, string toRole, long uid,
        CancellationToken ct = default)
    {
        using var client = await _factory.ConnectAsync(email, host, port, ct);
        var from = await FindFolderAsync(client, fromRole, ct);
        var to = await FindFolderAsync(client, toRole, ct);

        // Only the source folder is opened, because MoveToAsync works on the selected folder and
        // takes the destination as a folder object.
        await from.OpenAsync(MailKit.FolderAccess.ReadWrite, ct);
        await from.MoveToAsync(new MailKit.UniqueId((uint)uid), to, ct);
    }

    private async Task<MailKit.IMailFolder> FindFolderAsync(
        MailKit.Net.Imap.ImapClient client, string role,
        CancellationToken ct)
    {
        var personal = ImapNamespaces.PersonalRoot(client);
        // All folders below the personal root are searched, including nested ones.
        var pending = new Stack<MailKit.IMailFolder>();
        pending.Push(personal);
        // The search is depth-first, and the first folder whose role matches is returned, even if
        // a later folder also matches.
        while (pending.Count > 0)
        {
            var parent = pending.Pop();
            var subs = await parent.GetSubfoldersAsync(MailKit.StatusItems.None, false, ct);
            foreach (var folder in subs)
            {
                var r = FolderRoleMapper.FromMailFolder(folder);
                if (string.Equals(r, role, StringComparison.OrdinalIgnoreCase))
                    return folder;
                pending.Push(folder);
            }
        }
        // The inbox is returned only when its own role matches; any other unmatched role fails.
        if (string.Equals(FolderRoleMapper.FromMailFolder(client.Inbox), role,
                StringComparison.OrdinalIgnoreCase))
            return client.Inbox;
        // This is reached when neither the search below the personal root nor the inbox matched
        // the role.
        throw new InvalidOperationException($"No folder found for role '{role}'.");
    }
}
