namespace Lanrera.Windows.Views.Insights;

/// <summary>The cross-table list's model: the groups handed to the list view, one entry each.</summary>
public sealed class CrossTableListViewModel
{
    public IReadOnlyList<CrossTableGroup> CrossTables { get; }

    public CrossTableListViewModel(IEnumerable<CrossTableGroup> groups)
    {
        CrossTables = groups.ToList();
    }
}
