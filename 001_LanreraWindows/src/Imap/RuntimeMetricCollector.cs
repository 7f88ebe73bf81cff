/*
 * Keeps a bounded, thread-safe rolling window of fetch-batch timings and turns it into averaged
 * throughput figures on demand. Record clamps a sample, appends it newest-last and drops the
 * oldest past the cap. Summary computes over whatever is held and caches the result until the next
 * Record or Reset clears it. All state is read and written under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.Imap;

/// <summary>Records batch samples and exposes a snapshot summary.</summary>
public sealed record BatchRuntimeSample(
    DateTimeOffset Timestamp,
    TimeSpan FetchDuration,
    TimeSpan IOWaitDuration,
    TimeSpan NetworkWaitDuration,
    int ItemsFetched);

public sealed record RuntimeMetricSummary(
    TimeSpan AverageFetchDuration,
    TimeSpan AverageIOWaitDuration,
    TimeSpan AverageNetworkWaitDuration,
    double AverageItemsPerBatch,
    double ItemsPerSecond,
    int SampleCount,
    TimeSpan WindowDuration);

public sealed class RuntimeMetricCollector {
    private readonly object _gate = new();
    private readonly LinkedList<BatchRuntimeSample> _samples = new();
    private readonly int _maxSamples;
    private RuntimeMetricSummary? _cached;

    public RuntimeMetricCollector(int maximumSamples = 60) {
        // Caps below 8 are raised to 8, so maximumSamples of 0 or 3 still keeps eight samples.
        _maxSamples = Math.Max(8, maximumSamples);
    }

    /// <summary>Records a single fetch batch sample. Samples are appended in
    /// insertion order; negative durations and counts are clamped to zero.</summary>
    public void Record(TimeSpan fetchDuration, TimeSpan ioWaitDuration, TimeSpan networkWaitDuration, int itemsFetched) {
        var sample = new BatchRuntimeSample(
            DateTimeOffset.UtcNow,
            fetchDuration < TimeSpan.Zero ? TimeSpan.Zero : fetchDuration,
            ioWaitDuration < TimeSpan.Zero ? TimeSpan.Zero : ioWaitDuration,
            networkWaitDuration < TimeSpan.Zero ? TimeSpan.Zero : networkWaitDuration,
            Math.Max(0, itemsFetched));
        lock (_gate) {
            _samples.AddLast(sample);
            // Trimming from the front keeps only the newest _maxSamples; with a cap of 8, a ninth
            // sample evicts the first.
            while (_samples.Count > _maxSamples) {
                _samples.RemoveFirst();
            }
            // Clearing the cache makes the next Summary recompute with this sample included.
            _cached = null;
        }
    }

    public RuntimeMetricSummary? Summary() {
        lock (_gate) {
            if (_cached is not null) {
                return _cached;
            }
            // With no samples there is nothing to average, so the result is null rather than a
            // zero summary.
            if (_samples.Count == 0) {
                return null;
            }
            var count = _samples.Count;
            var totalFetch = TimeSpan.FromTicks(_samples.Sum(s => s.FetchDuration.Ticks));
            var totalIO = TimeSpan.FromTicks(_samples.Sum(s => s.IOWaitDuration.Ticks));
            var totalNetwork = TimeSpan.FromTicks(_samples.Sum(s => s.NetworkWaitDuration.Ticks));
            var totalItems = _samples.Sum(s => s.ItemsFetched);
            var oldest = _samples.First!.Value.Timestamp;
            var newest = _samples.Last!.Value.Timestamp;
            var window = newest - oldest;
            // The one-second floor stops a single sample, or a burst within one instant, from
            // dividing by a near-zero span: 30 items over 0.4 s report 30 items per second, not
            // 75.
            if (window < TimeSpan.FromSeconds(1)) {
                window = TimeSpan.FromSeconds(1);
            }
            var avgItems = count > 0 ? (double)totalItems / count : 0.0;
            var itemsPerSec = window.TotalSeconds > 0 ? (double)totalItems / window.TotalSeconds : 0.0;
            // Duration averages divide total ticks by count with integer division, so sub-tick
            // remainders are dropped.
            _cached = new RuntimeMetricSummary(
                TimeSpan.FromTicks(totalFetch.Ticks / count),
                TimeSpan.FromTicks(totalIO.Ticks / count),
                TimeSpan.FromTicks(totalNetwork.Ticks / count),
                avgItems,
                itemsPerSec,
                count,
                window);
            return _cached;
        }
    }

    public void Reset() {
        lock (_gate) {
            _samples.Clear();
            _cached = null;
        }
    }
}
