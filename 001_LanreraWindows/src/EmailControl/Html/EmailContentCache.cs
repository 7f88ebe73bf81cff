using System.Collections.Generic;

namespace Lanrera.Windows.EmailControl.Html;

/// <summary>
/// In-memory cache of mail HTML prepared for the viewer (inline images already turned into data
/// URIs), so reopening a mail does not redo the work. Logout, account delete and account switch
/// clear it, so no mail content outlives the session.
/// </summary>
public sealed class EmailContentCache
{
    public static EmailContentCache Shared { get; } = new();

    private const int Capacity = 64;
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _entries = new();
    private readonly Queue<string> _order = new();

    internal string GetOrAdd(string key, Func<string> render)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var hit)) return hit;
        }
        var value = render();
        lock (_gate)
        {
            if (_entries.TryAdd(key, value))
            {
                _order.Enqueue(key);
                while (_order.Count > Capacity) _entries.Remove(_order.Dequeue());
            }
        }
        return value;
    }

    public void ClearAllCache()
    {
        lock (_gate)
        {
            _entries.Clear();
            _order.Clear();
        }
    }
}
