/*
 * Distinguishes main flow ports from database ports, each as input or output.
 */
namespace Lanrera.Windows.Views.Workflow.Model;

public enum WorkflowPortKind
{
    MainInput,

    MainOutput,

    DbInput,

    DbOutput,
}
