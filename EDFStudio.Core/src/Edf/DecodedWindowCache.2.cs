/*
 * Declares the contract for a cache of decoded physical samples, addressed by document, file path,
 * channel, read window, start sample and count. Callers either lease samples or prefetch them
 * ahead of need. Speculative work can be cancelled per document, a document's entries invalidated,
 * or the whole cache cleared.
 */
using EDFStudio.Core.Timing;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Edf;

internal enum DecodedDataReservationKind
{
	Working,
	Retained
}

public enum DecodedDataWorkPriority
{
	Foreground,
	Speculative
}

public enum DecodedWindowPrefetchResult
{
	Cached,
	AlreadyAvailable,
	Suppressed
}

public interface IDecodedWindowCache : IDisposable
{
	/// <summary>
	/// Lease and prefetch take the same location arguments, so a prefetch can describe exactly the
	/// window a later lease will request.
	/// </summary>
	Task<DecodedWindowLease> LeasePhysicalAsync(
		RecordingDocumentId documentId,
		string filePath,
		int channelIndex,
		SignalWindow readWindow,
		long startSample,
		int count,
		DecodedDataWorkPriority priority = DecodedDataWorkPriority.Foreground,
		CancellationToken cancellationToken = default);

	Task<DecodedWindowPrefetchResult> PrefetchPhysicalAsync(
		RecordingDocumentId documentId,
		string filePath,
		int channelIndex,
		SignalWindow readWindow,
		long startSample,
		int count,
		CancellationToken cancellationToken = default);

	void CancelSpeculative(RecordingDocumentId documentId);
	void InvalidateDocument(RecordingDocumentId documentId);
	void Clear();
	DecodedDataMemorySnapshot GetMemorySnapshot();
	long GetDocumentAccountedBytes(RecordingDocumentId documentId);
}
