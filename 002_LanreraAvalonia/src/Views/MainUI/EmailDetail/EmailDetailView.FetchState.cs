namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

public partial class EmailDetailView
{
    /// <summary>One fetch's completion: the callback to run once it has fetched, and whether it ran.</summary>
    private struct FetchState
    {
        public bool FetchedCalled;
        public Action? Fetched;
    }
}
