using System.Threading;
using MailKit;
using Lanrera.Windows.Logger;
using Lanrera.Windows.ViewModels;
namespace Lanrera.Windows.Imap.Sync
{ public sealed record HeaderFetchJob( string Email, IMailFolder Folder, string FolderRole, uint StartUid, uint? EndUid, ImapConnectionGate? Gate = null, int Attempt = 0, CancellationToken Ct = default, HeaderSyncWorkPool.BodyDownloadHookDelegate? BodyHook = null );
}
