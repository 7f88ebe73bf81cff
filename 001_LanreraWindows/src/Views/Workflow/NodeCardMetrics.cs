/*
 * Fixed card sizes: a 320 module size and a 128 by 96 compact card.
 */
namespace Lanrera.Windows.Views.Workflow;

internal static class NodeCardMetrics
{
	public const double ModuleSize = 320.0;
	public static double CompactWidth => 128;
	public static double CompactHeight => 96;
}
