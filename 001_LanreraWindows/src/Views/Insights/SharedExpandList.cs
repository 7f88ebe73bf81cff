using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Insights;

namespace Lanrera.Windows.Views.Insights;

/// <summary>
/// Shows list of items with "Show more" / "Show all" buttons.
/// <para>
/// Both lists in the same card share one <see cref="SharedVisibleCount"/>: click either
/// button — both panels expand.
/// </para>
/// </summary>
public sealed class SharedExpandList<T> : ObservableObject
{
    private readonly IReadOnlyList<T> _all;
    private readonly SharedVisibleCount _state;

    public IRelayCommand ShowMoreCommand { get; }
    public IRelayCommand ShowAllCommand { get; }

    /// <summary>Items visible now.</summary>
    public ObservableCollection<T> Visible { get; } = [];

    public SharedExpandList(IEnumerable<T> all, SharedVisibleCount state)
    {
        // Reuses the sequence when it is already a read-only list, otherwise copies it once so
        // later indexing and counting never re-enumerate it.
        _all = all as IReadOnlyList<T> ?? all.ToList();
        _state = state;
        ShowMoreCommand = new RelayCommand(
            () => _state.Value = Math.Min(_state.Value + 20, _all.Count));
        ShowAllCommand = new RelayCommand(() => _state.Value = _all.Count);
        // Every list sharing this state refreshes on any change, which is how one button expands
        // both panels.
        _state.PropertyChanged += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>Total count (for header).</summary>
    public int Total => _all.Count;
    public bool HasAny => _all.Count > 0;
    public bool CanExpand => _state.Value < _all.Count;

    public string ShowMoreText => InsightLocalizer.L("insight.contact.showMore");
    public string ShowAllText => InsightLocalizer.L("insight.contact.showAll", _all.Count);

    private void Refresh()
    {
        // The shared value may exceed this list's length when the other list is longer, so it is
        // clamped to this list.
        var n = Math.Clamp(_state.Value, 0, _all.Count);
        // A clamped count that is unchanged skips the rebuild, but CanExpand is still raised
        // because the shared value moved.
        if (Visible.Count == n)
        {
            OnPropertyChanged(nameof(CanExpand));
            return;
        }

        // Rebuilds from the start instead of appending, so shrinking the shared value also works.
        Visible.Clear();
        for (var i = 0; i < n; i++) Visible.Add(_all[i]);
        OnPropertyChanged(nameof(CanExpand));
    }
}
