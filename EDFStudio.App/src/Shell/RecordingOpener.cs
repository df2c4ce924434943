using EDFStudio.App.Services;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Shell;

/// <summary>
/// What opening a recording file came to: the opened document, the presentation of why it did not
/// open, or neither when the open was cancelled.
/// </summary>
public sealed record RecordingOpenResult(RecordingDocument? Document, DocumentPresentation? Failure)
{
    public bool Opened => Document is not null;

    public bool Canceled => Document is null && Failure is null;
}

/// <summary>
/// Opens a recording file chosen by the user, forwarded by a second start or named on the command
/// line: the file-loading service opens it into the workspace, the channel layout last saved for
/// that file is restored, and a failure becomes the user-safe load-error presentation.
/// </summary>
public sealed class RecordingOpener
{
    private readonly IFileLoadingService _files;
    private readonly ChannelLayoutSession _layouts;

    public RecordingOpener(IFileLoadingService files, ChannelLayoutSession layouts)
    {
        _files = files ?? throw new ArgumentNullException(nameof(files));
        _layouts = layouts ?? throw new ArgumentNullException(nameof(layouts));
    }

    public async Task<RecordingOpenResult> OpenAsync(string filePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var outcome = await _files.TryLoad(filePath, cancellationToken);
        if (outcome.Result?.Document is { } document)
        {
            // A recording opened without a saved layout keeps its default presentation.
            _layouts.Restore(document);
            return new(document, null);
        }

        if (outcome.Canceled)
            return new(null, null);

        var error = outcome.Error ?? new FileLoadingError { UserMessage = "The recording could not be opened." };
        return new(null, LoadErrorPresentation.Map(error, filePath));
    }
}
