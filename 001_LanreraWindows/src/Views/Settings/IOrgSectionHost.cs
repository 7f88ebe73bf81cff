/*
 * Lets an organization settings section read linked accounts, save an IMAP/SMTP mailbox, reload
 * accounts and open the hosted-domain wizard.
 */
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Views.Settings;

public interface IOrgSectionHost
{
    IReadOnlyList<UserEntity> LinkedAccounts { get; }

    Task<bool> SaveOrgMailboxAsync(
        string email,
        string imapHost,
        int    imapPort,
        string smtpHost,
        int    smtpPort,
        string password);

    Task ReloadAccountsAsync();

    void OpenHostedDomainWizard(string orgId);
}
