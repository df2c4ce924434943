/*
 * Collects local performance counters from any thread using only lock-free Interlocked operations,
 * and Snapshot copies them into a PerformanceSnapshot. Most record methods bump a counter or add
 * to a running sum. Durations are summed as ticks next to a matching count, so a total and an
 * event count are both kept. Decoded-memory figures behave differently: current retained and
 * working bytes are overwritten on each report, while the peak only ever rises. Snapshot reads
 * each field separately, so values read during concurrent recording may come from slightly
 * different moments.
 */
namespace EDFStudio.Core.Diagnostics;

/// <summary>
/// Thread-safe local-only implementation of the performance metrics port.
/// </summary>
public sealed class PerformanceMetricsRecorder : IPerformanceMetrics
{
    /// <summary>
    /// Every field is touched only through Interlocked, which keeps 64-bit reads and writes atomic
    /// even on 32-bit runtimes. A plain read or ++ added here could tear or lose concurrent
    /// updates.
    /// </summary>
    private long _readerOpens;
    private long _sampleReads;
    private long _requestedSamples;
    private long _decodedSamples;
    private long _approxDecodedBytes;
    private long _metadataOpens;
    /// <summary>
    /// This is the sum of metadata open durations in ticks, paired with _metadataOpens for a mean.
    /// For example, 3 opens totaling 30,000,000 ticks average 1 second each.
    /// </summary>
    private long _metadataOpenTicks;
    private long _waveformPreparations;
    private long _waveformPreparationTicks;
    private long _renderAccepted;
    private long _renderCoalesced;
    private long _renderSuperseded;
    private long _renderCancelled;
    private long _renderCompleted;
    private long _renderFailed;
    private long _cancellationSamples;
    private long _cancellationLatencyTicks;
    private long _cacheHits;
    private long _cacheMisses;
    private long _cacheEvictions;
    private long _cacheCoalesced;
    private long _currentRetainedDecodedBytes;
    private long _currentWorkingDecodedBytes;
    private long _peakAccountedDecodedBytes;
    private long _memoryPressureRejections;
    private long _speculativeMemoryRejections;
    private long _cacheBypasses;
    private long _prefetchScheduled;
    private long _prefetchCompleted;
    private long _prefetchCancelled;
    private long _prefetchSuppressed;
    private long _usefulPrefetches;
    private long _wastedPrefetches;

    public void RecordReaderOpened() => Interlocked.Increment(ref _readerOpens);

    public void RecordMetadataOpen(TimeSpan duration)
    {
        Interlocked.Increment(ref _metadataOpens);
        // A negative duration adds zero, so it cannot shrink the total, but the open is still
        // counted.
        Interlocked.Add(ref _metadataOpenTicks, NonNegativeTicks(duration));
    }

    public void RecordSampleRead(
        long requestedSamples,
        long decodedSamples,
        long approxDecodedBytes)
    {
        Interlocked.Increment(ref _sampleReads);
        // Each argument is clamped to zero on its own, and the read is counted regardless. For
        // example, (-5, 10, 80) adds 0, 10 and 80.
        Interlocked.Add(ref _requestedSamples, Math.Max(0, requestedSamples));
        Interlocked.Add(ref _decodedSamples, Math.Max(0, decodedSamples));
        Interlocked.Add(ref _approxDecodedBytes, Math.Max(0, approxDecodedBytes));
    }

    public void RecordWaveformPrepared(TimeSpan duration)
    {
        Interlocked.Increment(ref _waveformPreparations);
        Interlocked.Add(ref _waveformPreparationTicks, NonNegativeTicks(duration));
    }

    public void RecordRenderRequest(RenderRequestOutcome outcome)
    {
        // An outcome value not listed below matches no case and increments nothing.
        switch (outcome)
        {
            case RenderRequestOutcome.Accepted:
                Interlocked.Increment(ref _renderAccepted);
                break;
            case RenderRequestOutcome.Coalesced:
                Interlocked.Increment(ref _renderCoalesced);
                break;
            case RenderRequestOutcome.Superseded:
                Interlocked.Increment(ref _renderSuperseded);
                break;
            case RenderRequestOutcome.Cancelled:
                Interlocked.Increment(ref _renderCancelled);
                break;
            case RenderRequestOutcome.Completed:
                Interlocked.Increment(ref _renderCompleted);
                break;
            case RenderRequestOutcome.Failed:
                Interlocked.Increment(ref _renderFailed);
                break;
        }
    }

    public void RecordCancellationLatency(TimeSpan latency)
    {
        Interlocked.Increment(ref _cancellationSamples);
        Interlocked.Add(ref _cancellationLatencyTicks, NonNegativeTicks(latency));
    }

    public void RecordCacheHit() => Interlocked.Increment(ref _cacheHits);

    public void RecordCacheMiss() => Interlocked.Increment(ref _cacheMisses);

    public void RecordCacheEviction() => Interlocked.Increment(ref _cacheEvictions);

    public void RecordCacheCoalesced() => Interlocked.Increment(ref _cacheCoalesced);

    public void RecordDecodedMemoryState(
        long retainedBytes,
        long workingBytes,
        long peakAccountedBytes)
    {
        // Current byte figures are replaced, not added, so a snapshot shows the last report rather
        // than a running total.
        Interlocked.Exchange(
            ref _currentRetainedDecodedBytes,
            Math.Max(0, retainedBytes));
        Interlocked.Exchange(
            ref _currentWorkingDecodedBytes,
            Math.Max(0, workingBytes));
        // The peak is raised only when the reported value exceeds the stored one. Reporting 100
        // and then 40 leaves 100.
        InterlockedMax(
            ref _peakAccountedDecodedBytes,
            Math.Max(0, peakAccountedBytes));
    }

    public void RecordMemoryPressureRejection() =>
        Interlocked.Increment(ref _memoryPressureRejections);

    public void RecordSpeculativeMemoryRejection() =>
        Interlocked.Increment(ref _speculativeMemoryRejections);

    public void RecordCacheBypass() => Interlocked.Increment(ref _cacheBypasses);

    public void RecordPrefetchScheduled() => Interlocked.Increment(ref _prefetchScheduled);

    public void RecordPrefetchCompleted() => Interlocked.Increment(ref _prefetchCompleted);

    public void RecordPrefetchCancelled() => Interlocked.Increment(ref _prefetchCancelled);

    public void RecordPrefetchSuppressed() => Interlocked.Increment(ref _prefetchSuppressed);

    public void RecordUsefulPrefetch() => Interlocked.Increment(ref _usefulPrefetches);

    public void RecordWastedPrefetch() => Interlocked.Increment(ref _wastedPrefetches);

    /// <summary>
    /// Tick sums are turned back into TimeSpan here. Argument order must follow the
    /// PerformanceSnapshot constructor exactly, because most arguments are longs and a swapped pair
    /// would still compile.
    /// </summary>
    public PerformanceSnapshot Snapshot() =>
        new(
            Interlocked.Read(ref _readerOpens),
            Interlocked.Read(ref _sampleReads),
            Interlocked.Read(ref _requestedSamples),
            Interlocked.Read(ref _decodedSamples),
            Interlocked.Read(ref _approxDecodedBytes),
            Interlocked.Read(ref _metadataOpens),
            TimeSpan.FromTicks(Interlocked.Read(ref _metadataOpenTicks)),
            Interlocked.Read(ref _waveformPreparations),
            TimeSpan.FromTicks(Interlocked.Read(ref _waveformPreparationTicks)),
            Interlocked.Read(ref _renderAccepted),
            Interlocked.Read(ref _renderCoalesced),
            Interlocked.Read(ref _renderSuperseded),
            Interlocked.Read(ref _renderCancelled),
            Interlocked.Read(ref _renderCompleted),
            Interlocked.Read(ref _renderFailed),
            Interlocked.Read(ref _cancellationSamples),
            TimeSpan.FromTicks(Interlocked.Read(ref _cancellationLatencyTicks)),
            Interlocked.Read(ref _cacheHits),
            Interlocked.Read(ref _cacheMisses),
            Interlocked.Read(ref _cacheEvictions),
            Interlocked.Read(ref _cacheCoalesced),
            Interlocked.Read(ref _currentRetainedDecodedBytes),
            Interlocked.Read(ref _currentWorkingDecodedBytes),
            Interlocked.Read(ref _peakAccountedDecodedBytes),
            Interlocked.Read(ref _memoryPressureRejections),
            Interlocked.Read(ref _speculativeMemoryRejections),
            Interlocked.Read(ref _cacheBypasses),
            Interlocked.Read(ref _prefetchScheduled),
            Interlocked.Read(ref _prefetchCompleted),
            Interlocked.Read(ref _prefetchCancelled),
            Interlocked.Read(ref _prefetchSuppressed),
            Interlocked.Read(ref _usefulPrefetches),
            Interlocked.Read(ref _wastedPrefetches));

    private static long NonNegativeTicks(TimeSpan duration) =>
        duration.Ticks < 0 ? 0 : duration.Ticks;

    private static void InterlockedMax(ref long location, long value)
    {
        // This compare-and-swap loop writes value only if location still holds observed. Otherwise
        // it retries with the newer stored value, and it stops once the stored value is at least
        // value. For example, with 50 stored and value 80, if another thread writes 90 first,
        // CompareExchange returns 90, observed becomes 90, and the loop ends without writing.
        var observed = Interlocked.Read(ref location);
        while (observed < value)
        {
            var previous = Interlocked.CompareExchange(ref location, value, observed);
            if (previous == observed)
            {
                return;
            }

            observed = previous;
        }
    }
}
