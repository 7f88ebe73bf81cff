/*
 * Exposes workflow UI text as static properties, and each one passes a fixed key to
 * InsightLocalizer.L.
 */
using Lanrera.Windows.Insights;

namespace Lanrera.Avalonia.Views.Workflow
{
	/// <summary>
	/// Localized strings for workflow UI pieces. Backed by InsightLocalizer.
	/// </summary>
	public static class WorkflowCopy
	{
		/// <summary>
		/// The property is expression-bodied, so the lookup runs again on every read instead of
		/// being cached, and callers get whatever L returns at that moment.
		/// </summary>
		public static string Archive => InsightLocalizer.L( "wfc.archive" );
		public static string Unarchive => InsightLocalizer.L( "wfc.unarchive" );
		public static string DeleteConversation => InsightLocalizer.L( "wfc.deleteConv" );
		/// <summary>
		/// Unlike its neighbours, this uses a shared common key instead of a workflow-specific one.
		/// </summary>
		public static string Delete => InsightLocalizer.L( "common.delete" );
		public static string StatExecution => InsightLocalizer.L( "wfc.execution" );
		public static string StatSuccess => InsightLocalizer.L( "wfc.success" );
		public static string StatFailure => InsightLocalizer.L( "wfc.failure" );
		public static string StatApprovalRate => InsightLocalizer.L( "wfc.approvalRate" );
		public static string ViewAll => InsightLocalizer.L( "" );
		public static string NameField => InsightLocalizer.L( "card.name" );
	}
}
