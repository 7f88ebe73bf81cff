namespace Lanrera.Windows.Models;

/// <summary>
/// The cached mailbox state of one account kept by the sync state store: the UIDVALIDITY seen on
/// the server and the folder role it was read from.
/// </summary>
public class MailSyncState
{
    public uint? UidValidity { get; set; }

    public string? FolderRole { get; set; }
}
