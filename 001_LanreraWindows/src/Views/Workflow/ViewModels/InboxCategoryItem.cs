namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>
/// An inbox category offered to the AI inbox trigger; Id is the inbox value a mail carries.
/// </summary>
public sealed record InboxCategoryItem(string Id, string Name)
{
    /// <summary>The inboxes that incoming mail lands in.</summary>
    public static IReadOnlyList<InboxCategoryItem> Defaults { get; } =
    [
        new("Important", "Important"),
        new("Received", "Received"),
    ];
}
