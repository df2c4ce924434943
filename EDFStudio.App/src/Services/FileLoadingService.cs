using EDFStudio.Core.Edf;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Services;

/// <summary>
/// Opens a recording file in a reader session and, once its header and channels are read, opens
/// it as a document in the workspace. The session stays open for the document's later sample and
/// annotation reads and is released when the workspace closes the document.
/// </summary>
public sealed class FileLoadingService(IEdfReaderSessionManager readerSessions, RecordingWorkspace workspace)
    : IFileLoadingService
{
    public async Task<FileLoadingOutcome> TryLoad(string filePath, CancellationToken cancellationToken = default)
    {
        var documentId = RecordingDocumentId.Create();
        try
        {
            var metadata = await readerSessions.OpenAsync(documentId, filePath, cancellationToken);
            var document = new RecordingDocument(documentId, filePath, metadata.Recording, metadata.Channels);
            workspace.OpenDocument(document);
            return new FileLoadingOutcome { Result = new FileLoadingResult { Document = document } };
        }
        catch (OperationCanceledException)
        {
            return new FileLoadingOutcome { Canceled = true };
        }
        catch (Exception ex)
        {
            readerSessions.Release(documentId);
            var loadError = ex as EdfLoadException;
            return new FileLoadingOutcome
            {
                Error = new FileLoadingError
                {
                    UserMessage = loadError?.UserFacingMessage ?? "The recording could not be opened.",
                    DiagnosticKind = loadError?.DiagnosticKind ?? EdfDiagnosticKind.Unknown,
                    DiagnosticMessage = ex.Message,
                    Exception = ex
                }
            };
        }
    }
}
