/*
 * Immutable pair of a minute count and its display label.
 */
namespace Lanrera.Windows.Views.Settings
{
    public sealed record ProblemReportWhenOption(int Minutes, string Label);
}
