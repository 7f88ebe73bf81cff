using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Fresh reads of the environment an AI request may refer to: the sidebar calendar list from
/// CalendarSidebarStateStore, and the data sheets of every saved workflow from WorkflowDataSheetStore.
/// A workflow that has not been saved yet is not visible here until its next save.
/// </summary>
public static class ContextEnvironmentTool
{
    /// <summary>
    /// Reads from the store on each call with no caching here, so the result reflects the current
    /// sidebar state.
    /// </summary>
    public static IReadOnlyList<SidebarCalendarItem> FetchAvailableCalendars(CalendarSidebarStateStore store) =>
        store.LoadCalendars();

    public static async Task<IReadOnlyList<WorkflowAIContextProvider.DataSheetInfo>> FetchDataSheetsAsync(
        WorkflowPersistenceController persistence,
        WorkflowDataSheetStore store,
        CancellationToken ct = default)
    {
        // Workflows are listed by the persistence controller, while sheets are read separately per
        // workflow id from the sheet store.
        var allWorkflows = await persistence.FetchAllWorkflowsAsync(ct).ConfigureAwait(false);
        var result = new List<WorkflowAIContextProvider.DataSheetInfo>();

        foreach (var workflow in allWorkflows)
        {
            // A workflow with no sheets adds no entries; the result is flat, so sheet order
            // follows workflow order.
            var sheets = store.LoadAllSheets(workflow.Id);
            foreach (var sheet in sheets)
            {
                result.Add(new WorkflowAIContextProvider.DataSheetInfo(
                    sheet.Id,
                    sheet.Name,
                    workflow.Name,
                    sheet.Columns.Select(c => c.Name).ToList(),
                    sheet.Rows.Count));
            }
        }

        return result;
    }
}
