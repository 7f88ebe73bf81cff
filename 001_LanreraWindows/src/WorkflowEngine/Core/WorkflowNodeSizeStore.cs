namespace Lanrera.Windows.WorkflowEngine.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Process-wide side-store of each workflow node's <i>measured</i> canvas height, kept off {@link WorkflowNode} so the node model
/// stays free of render-time state.
/// </summary>
public static class WorkflowNodeSizeStore
{
    /// <summary>
    /// A change of at most this many pixels against the recorded height is ignored; a larger change refreshes the recorded height.
    /// </summary>
    public const double MeasuredHeightGuard = 4.0;

    /// <summary>
    /// Ordinal comparison keeps node ids case-sensitive, so "a" and "A" are separate entries.
    /// </summary>
    private static readonly Dictionary<string, double> MeasuredHeights = new(StringComparer.Ordinal);

    /// <summary>
    /// Raised after any change to the measured heights, so subscribers can invalidate anything derived from them.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Record {@code height} as {@code nodeId}'s measured height - negative heights clamp to {@code 0} - and return {@code true} only when
    /// a change was recorded. A report within <see cref="MeasuredHeightGuard"/> of the recorded height (or of {@code -1} when none is
    /// recorded yet) is ignored. {@link Changed} fires on a recorded change only.
    /// </summary>
    public static bool SetMeasuredHeight(string nodeId, double height)
    {
        // Null or empty ids are never stored, so lookups with them always miss.
        if (string.IsNullOrEmpty(nodeId))
        {
            return false;
        }

        // Negative reports are stored as 0, which IsExpanded treats as collapsed.
        double measured = Math.Max(0.0, height);
        double? previous = MeasuredHeights.TryGetValue(nodeId, out double h) ? h : null;
        // With no entry the comparison base is -1, so a first report of 0 to 3 is ignored
        // (distance at most 4) while 3.5 or more is recorded; e.g. first report 10 is stored, then
        // 13 is ignored and 15 replaces it.
        if (Math.Abs((previous ?? -1.0) - measured) <= MeasuredHeightGuard)
        {
            return false;
        }

        // Changed fires only after the dictionary is updated, so handlers read the new height.
        MeasuredHeights[nodeId] = measured;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Drop {@code nodeId}'s measured height; {@link Changed} fires only when there was one to drop.
    /// </summary>
    public static bool ClearMeasuredHeight(string nodeId)
    {
        if (string.IsNullOrEmpty(nodeId))
        {
            return false;
        }

        // Remove returns false for an unknown id, which keeps Changed from firing on a no-op.
        if (!MeasuredHeights.Remove(nodeId))
        {
            return false;
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Drop every recorded height. {@link Changed} fires only when something was actually dropped.
    /// </summary>
    public static void Clear()
    {
        // Skipping an empty store avoids raising Changed when nothing changed.
        if (MeasuredHeights.Count == 0)
        {
            return;
        }

        MeasuredHeights.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// {@code nodeId}'s last measured height, or {@code null} when never measured.
    /// </summary>
    public static double? MeasuredHeight(string nodeId) =>
        !string.IsNullOrEmpty(nodeId) && MeasuredHeights.TryGetValue(nodeId, out double h) ? h : null;

    /// <summary>
    /// <c>true</c> when {@code nodeId}'s last measured height is positive. Nodes that were never measured, or whose measurement
    /// is <c>0</c>, do not qualify.
    /// </summary>
    public static bool IsExpanded(string nodeId) => !string.IsNullOrEmpty(nodeId) && (MeasuredHeights.TryGetValue(nodeId, out double h) ? h : 0.0) > 0.0;

    /// <summary>
    /// The rendered half-width / half-height a node's frame extends past its centre, derived from its measured height in this store.
    /// </summary>
    /// <param name="nodeId">The node's id - used to look up its last measured height via <see cref="MeasuredHeight" />.</param>
    /// <returns>The node's rendered (half-width, half-height), or the placeholder extent when never measured.</returns>
    public static (double HalfWidth, double HalfHeight) RenderedHalfExtent(string nodeId) => HalfExtentFor(MeasuredHeight(nodeId));

    /// <summary>
    /// The half extent for a supplied measured height: a positive height gives {@code (160, height / 2)}; {@code null} or a
    /// non-positive height falls back to the placeholder {@code (64, 48)}.
    /// </summary>
    public static (double HalfWidth, double HalfHeight) HalfExtentFor(double? measuredHeight) =>
        measuredHeight is double h && h > 0.0 ? (160.0, h / 2.0) : (64.0, 48.0);
}
