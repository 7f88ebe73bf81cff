/*
 * Keeps each root's member ids in a dictionary keyed by the trimmed root id, with every read and
 * write under one lock. Save trims and de-duplicates ids before replacing the root's whole list,
 * and the async methods call the synchronous ones and return completed tasks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lanrera.Windows.EmailLogic
{
    /// <summary>In-memory membership lookup keyed by normalized root id.</summary>
    public sealed class InMemoryStreamMembershipStore : IStreamMembershipStore
    {
        public InMemoryStreamMembershipStore()
        {
        }

        private readonly Dictionary<string, List<string>> _store = new(StringComparer.Ordinal);
        private readonly object _gate = new();

        public IReadOnlyList<string> Load(string rootId)
        {
            lock (_gate)
            {
                // Returns a copy, so callers cannot change the stored list; an unknown root gives
                // null rather than an empty list.
                return _store.TryGetValue(StreamId.Normalize(rootId), out var members)
                    ? members.ToList()
                    : null;
            }
        }

        public void Save(string rootId, IReadOnlyList<string> members)
        {
            // Done outside the lock; order of first occurrence is kept. Example: ["b", " a", "b"]
            // is stored as ["b", "a"].
            var ids = Uniqued(members.Select(StreamId.Normalize));
            var normalized = StreamId.Normalize(rootId);
            lock (_gate)
            {
                _store[normalized] = ids;
            }
        }

        public IReadOnlyList<string> AllRootIds()
        {
            lock (_gate)
            {
                return _store.Keys.ToList();
            }
        }

        public IReadOnlyList<string> AllMemberIds()
        {
            lock (_gate)
            {
                // Ids shared by several roots appear once; their order follows dictionary
                // enumeration and is not defined.
                var set = new HashSet<string>(StringComparer.Ordinal);
                foreach (var list in _store.Values)
                {
                    foreach (var id in list)
                        set.Add(id);
                }
                return set.ToList();
            }
        }

        private static List<string> Uniqued(IEnumerable<string> ids)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var list = new List<string>();
            foreach (var id in ids)
            {
                if (seen.Add(id))
                    list.Add(id);
            }
            return list;
        }

        public Task<IReadOnlyList<string>> LoadAsync(string rootId) => Task.FromResult(Load(rootId));

        public Task SaveAsync(string rootId, IReadOnlyList<string> members)
        {
            Save(rootId, members);
            return Task.CompletedTask;
        }
    }
}
