/*
 * Broad file categories: images, documents, presentations and spreadsheets.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public enum FileTypeGroup
{
    Image,
    Document,
    Presentation,
    Spreadsheet,
}
