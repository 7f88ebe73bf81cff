using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// First entry into the workflow screen for an account: when its local store holds no workflow yet,
/// the account is marked to download its workflows from the server. Checked once per account.
/// </summary>
public static class WorkflowFirstEntrySync
{
    public static void Check()
    {
        try
        {
            var accounts = AppServices.Get<AccountWorkflowDbFactory>();
            var account = accounts?.OpenAccountKey;
            if (WorkflowSyncQueue.HasFirstEntryChecked(account)) return;
            var store = AppServices.Get<WorkflowStore>();
            if (store == null) return;
            if (store.FetchAll().Count == 0) WorkflowSyncQueue.SetNeedsDownload(account);
            WorkflowSyncQueue.SetFirstEntryChecked(account);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("[Workflow] 최초 진입 확인 실패 — {Error}", ex.GetType().Name);
        }
    }
}
