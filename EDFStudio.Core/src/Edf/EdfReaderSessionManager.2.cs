/*
 * Declares document-keyed access to EDF readers through a session manager, plus an interface for
 * reading annotations with progress reports. OpenAsync returns session metadata, and Release
 * returns a bool.
 */
using System.Collections.Concurrent;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Edf;

public interface IEdfReaderAccess
{
	/// <summary>
	/// Runs a caller-supplied operation against the reader for a document and returns its result.
	/// The operation also receives a cancellation token to pass on to reader calls.
	/// </summary>
	Task<TResult> ExecuteAsync<TResult>(
		RecordingDocumentId documentId,
		string filePath,
		Func<IEdfReader, CancellationToken, Task<TResult>> operation,
		CancellationToken cancellationToken = default);
}

public interface IEdfReaderSessionManager : IEdfReaderAccess, IDisposable
{
	Task<EdfReaderSessionMetadata> OpenAsync(
		RecordingDocumentId documentId,
		string filePath,
		CancellationToken cancellationToken = default);

	bool Release(RecordingDocumentId documentId);
}

public interface IProgressReportingEdfReader
{
	Task<IReadOnlyList<Annotation>> ReadAnnotations(
		IProgress<EdfOperationProgress> progress,
		CancellationToken cancellationToken = default);
}
