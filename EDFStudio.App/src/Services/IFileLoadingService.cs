/*
 * Declares asynchronous, cancellable loading of a recording file by path.
 */
namespace EDFStudio.App.Services;

/// <summary>Loads a recording file.</summary>
public interface IFileLoadingService
{
    Task<FileLoadingOutcome> TryLoad(string filePath, CancellationToken cancellationToken = default);
}
