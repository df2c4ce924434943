/*
 * An immutable record of counters and accumulated durations covering reader opens, sample
 * decoding, metadata and waveform work, render outcomes, caching, decoded-memory accounting and
 * prefetching, plus derived mean durations.
 */
using System;
namespace EDFStudio.Core.Diagnostics;

/// <summary>
/// Parameters after CancellationLatencyTotal default to zero, so callers may omit the cache, memory
/// and prefetch figures.
/// </summary>
public sealed record PerformanceSnapshot(
    long ReaderOpens,
    long SampleReads,
    long RequestedSamples,
    long DecodedSamples,
    long ApproxDecodedBytes,
    long MetadataOpens,
    TimeSpan MetadataOpenTotal,
    long WaveformPreparations,
    TimeSpan WaveformPreparationTotal,
    long RenderAccepted,
    long RenderCoalesced,
    long RenderSuperseded,
    long RenderCancelled,
    long RenderCompleted,
    long RenderFailed,
    long CancellationSamples,
    TimeSpan CancellationLatencyTotal,
    long CacheHits = 0,
    long CacheMisses = 0,
    long CacheEvictions = 0,
    long CacheCoalesced = 0,
    long CurrentRetainedDecodedBytes = 0,
    long CurrentWorkingDecodedBytes = 0,
    long PeakAccountedDecodedBytes = 0,
    long MemoryPressureRejections = 0,
    long SpeculativeMemoryRejections = 0,
    long CacheBypasses = 0,
    long PrefetchScheduled = 0,
    long PrefetchCompleted = 0,
    long PrefetchCancelled = 0,
    long PrefetchSuppressed = 0,
    long UsefulPrefetches = 0,
    long WastedPrefetches = 0)
{
    /// <summary>
    /// Returns zero when no preparations are counted, instead of dividing by zero; for example, a
    /// 300 ms total over 3 preparations gives 100 ms.
    /// </summary>
    public TimeSpan MeanWaveformPreparation =>
        WaveformPreparations == 0
            ? TimeSpan.Zero
            : WaveformPreparationTotal / WaveformPreparations;

    /// <summary>
    /// Uses the same zero guard, averaging total cancellation latency over the number of recorded
    /// samples.
    /// </summary>
    public TimeSpan MeanCancellationLatency =>
        CancellationSamples == 0
            ? TimeSpan.Zero
            : CancellationLatencyTotal / CancellationSamples;
}
