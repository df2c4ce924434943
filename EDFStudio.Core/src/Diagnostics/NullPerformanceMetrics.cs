/*
 * Satisfies IPerformanceMetrics with empty method bodies, so every recorded count, duration,
 * outcome and byte figure is dropped and nothing is retained between calls.
 */
namespace EDFStudio.Core.Diagnostics;

/// <summary>
/// Shared no-op implementation used when a caller does not supply real metrics.
/// All calls are cheap no-ops.
/// </summary>
public sealed class NullPerformanceMetrics : IPerformanceMetrics
{
    /// <summary>
    /// The one shared object. Because the class has no fields, this single instance can be handed
    /// to any number of callers without them affecting each other.
    /// </summary>
    public static readonly NullPerformanceMetrics Instance = new();

    /// <summary>
    /// The constructor is private, so code outside this class cannot create more instances and must
    /// use Instance.
    /// </summary>
    private NullPerformanceMetrics()
    {
    }

    public void RecordReaderOpened()
    {
    }

    public void RecordMetadataOpen(TimeSpan duration)
    {
    }

    /// <summary>
    /// The counts are not checked here, so negative or mismatched values pass without error.
    /// </summary>
    public void RecordSampleRead(long requestedSamples, long decodedSamples, long approxDecodedBytes)
    {
    }

    public void RecordWaveformPrepared(TimeSpan duration)
    {
    }

    public void RecordRenderRequest(RenderRequestOutcome outcome)
    {
    }

    public void RecordCancellationLatency(TimeSpan latency)
    {
    }

    public void RecordCacheHit()
    {
    }

    public void RecordCacheMiss()
    {
    }

    public void RecordCacheEviction()
    {
    }

    public void RecordCacheCoalesced()
    {
    }

    public void RecordDecodedMemoryState(long retainedBytes, long workingBytes, long peakAccountedBytes)
    {
    }

    public void RecordMemoryPressureRejection()
    {
    }

    public void RecordSpeculativeMemoryRejection()
    {
    }

    public void RecordCacheBypass()
    {
    }

    public void RecordPrefetchScheduled()
    {
    }

    public void RecordPrefetchCompleted()
    {
    }

    public void RecordPrefetchCancelled()
    {
    }

    public void RecordPrefetchSuppressed()
    {
    }

    public void RecordUsefulPrefetch()
    {
    }

    public void RecordWastedPrefetch()
    {
    }
}
