using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 목록 한 번 치환을 이벤트 한 번으로 내는 ObservableCollection
/// </summary>
public class ReplaceableCollection<T> : ObservableCollection<T>
{
    private static readonly PropertyChangedEventArgs CountChanged = new("Count");
    private static readonly PropertyChangedEventArgs IndexerChanged = new("Item[]");

    public ReplaceableCollection() { }

    public ReplaceableCollection(IEnumerable<T> items) : base(items) { }

    /// <summary>
    /// 전체를 치환한다 — Reset 이벤트 한 번
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Throws if a CollectionChanged handler is still running, the same guard the base class
        // uses.
        CheckReentrancy();
        // Writing to Items directly skips the per-item events; the three notifications below
        // replace them all at once.
        Items.Clear();
        foreach (T item in items)
            Items.Add(item);
        OnPropertyChanged(CountChanged);
        OnPropertyChanged(IndexerChanged);
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// 여러 건을 한 번에 덧붙인다 — Reset 이벤트 한 번, 빈 목록이면 아무 일도 없다
    /// </summary>
    public void AddRange(IEnumerable<T> items)
    {
        CheckReentrancy();
        // The input is copied first so a lazy sequence is read once and an empty one raises no
        // events.
        var added = new List<T>(items);
        if (added.Count == 0)
            return;
        foreach (var item in added)
            Items.Add(item);
        OnPropertyChanged(CountChanged);
        OnPropertyChanged(IndexerChanged);
        // Reset is sent even for an append because a single Add event cannot carry several items
        // for every listener.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
