/*
 * Finds where an email lives on the server (owner account, folder role, UID, plus message id,
 * outgoing and archived flags) by asking each account's repository in turn. The first account that
 * returns the email supplies the locator. Failures and misses fall through to the next account,
 * and null means none matched.
 */
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 메일 id로 서버 위치(계정·폴더·UID)를 찾아 메일함 명령에 넘긴다.
/// </summary>
public sealed class WorkflowMailLocatorResolver
{
    private readonly IEmailRepository _emails;
    private readonly Func<IReadOnlyList<string>> _accounts;

    public WorkflowMailLocatorResolver(
        IEmailRepository emails,
        Func<IReadOnlyList<string>> accounts)
    {
        _emails = emails;
        _accounts = accounts;
    }

    public async Task<WorkflowMailboxCommandsAdapter.MailLocator?> LocateAsync(
        string emailId,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(emailId))
        {
            return null;
        }

        // Accounts are deduplicated case-insensitively and tried in order, so an earlier account
        // wins when several hold the same id.
        foreach (string account in _accounts().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(account))
            {
                continue;
            }

            Lanrera.Windows.Models.EmailEntity? entity;
            try
            {
                entity = await _emails.GetByIdAsync(account, emailId, ct);
            }
            catch (Exception ex)
            {
                // A lookup failure is logged with the address masked, and the search continues
                // with the next account.
                Serilog.Log.Warning(ex, "[WorkflowMailLocator] 위치 조회 실패 ({Account})",
                    LogPrivacy.MaskEmails(account));
                continue;
            }

            if (entity is null)
            {
                continue;
            }

            // FolderRole이 비어 있으면 받은편지함으로 본다.
            var role = string.IsNullOrEmpty(entity.FolderRole) ? "inbox" : entity.FolderRole;
            return new WorkflowMailboxCommandsAdapter.MailLocator(
                entity.AccountEmail ?? account,
                role,
                (uint)(entity.Uid > 0 ? entity.Uid : 0),
                entity.RfcMessageID,
                entity.IsOutgoing,
                entity.IsArchived);
        }

        // Returned for an empty id or when no account holds the email.
        return null;
    }
}
