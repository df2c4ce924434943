/*
 * Declares the logging and performance-metrics contracts that core components report through, plus
 * outcome enums for render requests and cancellation stops. The logger takes plain string messages
 * at four levels, and only errors carry an optional exception. The metrics sink has one void
 * method per event, covering reader opens, sample reads, cache activity, memory pressure and
 * prefetch, so callers never get a result back from recording.
 */
namespace EDFStudio.Core.Diagnostics;

public interface ILogger
{
	void LogInformation(string message);
	void LogWarning(string message);
	void LogError(string message, Exception? exception = null);
	void LogDebug(string message);
}

public interface IPerformanceMetrics
{
	void RecordReaderOpened();
	void RecordMetadataOpen(TimeSpan duration);
	/// <summary>
	/// Requested and decoded sample counts are separate parameters, so a sink can tell a read that
	/// produced fewer samples than asked for.
	/// </summary>
	void RecordSampleRead(long requestedSamples, long decodedSamples, long approxDecodedBytes);
	void RecordWaveformPrepared(TimeSpan duration);
	void RecordRenderRequest(RenderRequestOutcome outcome);
	void RecordCancellationLatency(TimeSpan latency);
	void RecordCacheHit();
	void RecordCacheMiss();
	void RecordCacheEviction();
	void RecordCacheCoalesced();
	void RecordDecodedMemoryState(long retainedBytes, long workingBytes, long peakAccountedBytes);
	void RecordMemoryPressureRejection();
	void RecordSpeculativeMemoryRejection();
	void RecordCacheBypass();
	void RecordPrefetchScheduled();
	void RecordPrefetchCompleted();
	void RecordPrefetchCancelled();
	void RecordPrefetchSuppressed();
	void RecordUsefulPrefetch();
	void RecordWastedPrefetch();
}

public enum RenderRequestOutcome
{
	Accepted,
	Coalesced,
	Superseded,
	Cancelled,
	Completed,
	Failed
}

public enum CancellationStopKind
{
	StoppedAfterCancellation,
	CompletedBeforeCancellation,
	TimedOut
}
