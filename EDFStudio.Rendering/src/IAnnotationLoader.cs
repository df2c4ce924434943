/*
 * Loads a recording's annotations asynchronously through one interface, where the
 * progress-reporting overload falls back to the cancellation-only one.
 */
using EDFStudio.Core.Edf;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

public interface IAnnotationLoader
{
    /// <summary>Loads the annotations of a recording with cancellation only.</summary>
    Task<IReadOnlyList<Annotation>> LoadAsync(
        RecordingDocument document,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body discards progress, so implementers override this overload only if they want
    /// to report loading progress.
    /// </summary>
    Task<IReadOnlyList<Annotation>> LoadAsync(
        RecordingDocument document,
        IProgress<EdfOperationProgress>? progress,
        CancellationToken cancellationToken = default) =>
        LoadAsync(document, cancellationToken);
}
