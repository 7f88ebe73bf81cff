/*
 * Keeps a bounded, thread-safe set of recently marked UIDs; a HashSet answers lookups, a
 * LinkedList records insertion order for eviction, and one lock keeps both in step.
 */
using System;
using System.Collections.Generic;

namespace Lanrera.Windows.Imap.Idle;

internal sealed class RecentlySyncedUidCache
{
    private readonly int _capacity;
    private readonly LinkedList<uint> _order = new();
    private readonly HashSet<uint> _set = new();
    private readonly object _gate = new();

    public RecentlySyncedUidCache(int capacity) => _capacity = capacity;

    public bool WasRecent(uint uid)
    {
        lock (_gate) return _set.Contains(uid);
    }

    public void Clear()
    {
        lock (_gate)
        {
            _order.Clear();
            _set.Clear();
        }
    }

    public void Mark(uint uid)
    {
        lock (_gate)
        {
            // A UID already present returns early without moving, so eviction stays
            // first-in-first-out; with capacity 3, marking 1, 2, 3, 4 evicts 1.
            if (!_set.Add(uid)) return;
            _order.AddLast(uid);
            if (_order.Count > _capacity)
            {
                var evicted = _order.First!.Value;
                _order.RemoveFirst();
                _set.Remove(evicted);
            }
        }
    }
}
