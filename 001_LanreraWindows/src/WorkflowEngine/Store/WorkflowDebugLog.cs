/*
 * Keeps an in-memory, capped log of per-node debug entries, exposed as an observable collection
 * and shared through one static instance; each append drops the oldest entries beyond 500.
 */
using System.Collections.ObjectModel;

namespace Lanrera.Windows.WorkflowEngine.Store;

public sealed record WorkflowDebugEntry(
    string NodeId,
    string Phase,
    string Input,
    string Output,
    int? DurationMs,
    DateTime Timestamp)
{
    public Guid Id { get; } = Guid.NewGuid();
}

public sealed class WorkflowDebugLogStore
{
    private const int MaxEntries = 500;

    public ObservableCollection<WorkflowDebugEntry> Entries { get; } = new();

    public static WorkflowDebugLogStore Shared { get; } = new();

    public void Append(WorkflowDebugEntry entry)
    {
        // Runs append from their own threads.
        lock (Entries)
        {
            Entries.Add(entry);

            // Trims from the front, so adding the 501st entry removes the one at index 0.
            while (Entries.Count > MaxEntries)
                Entries.RemoveAt(0);
        }
    }

    public void Clear()
    {
        Entries.Clear();
    }
}
