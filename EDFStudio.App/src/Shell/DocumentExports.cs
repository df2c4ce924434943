using EDFStudio.App.Controls;
using EDFStudio.App.Export;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;

namespace EDFStudio.App.Shell;

/// <summary>
/// The File menu's exports of the active recording: which exporter each one builds from the
/// document, a capture of the visible waveform for the image and the report, and one run per
/// recording through its export coordinator into a file the save dialog already confirmed.
/// </summary>
public sealed class DocumentExports
{
    private readonly DocumentExportCoordinators _coordinators;
    private readonly IEdfReaderAccess _readers;
    private readonly EdfVisibleWaveformLoader _loader;
    private readonly HashSet<RecordingDocumentId> _observed = [];

    public DocumentExports(DocumentExportCoordinators coordinators, IEdfReaderAccess readers)
    {
        _coordinators = coordinators ?? throw new ArgumentNullException(nameof(coordinators));
        _readers = readers ?? throw new ArgumentNullException(nameof(readers));
        _loader = new EdfVisibleWaveformLoader(readers);
    }

    /// <summary>
    /// Every export's progress and outcome, from whichever thread reported it; the sender is the
    /// recording's <see cref="DocumentExportCoordinator"/>.
    /// </summary>
    public event EventHandler<ExportOperationStatus>? StatusChanged;

    public bool IsRunning(RecordingDocumentId documentId) =>
        _coordinators.TryGet(documentId, out var coordinator) && coordinator!.IsRunning;

    public void Cancel(RecordingDocumentId documentId)
    {
        if (_coordinators.TryGet(documentId, out var coordinator))
            coordinator!.Cancel();
    }

    /// <summary>
    /// The visible window's source samples of the shown channels, or null with the reason when
    /// nothing is shown.
    /// </summary>
    public IExporter? VisibleWaveformCsv(RecordingDocument document, out string message)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!WaveformExportSelection.TryBuild(document, out var request, out var composites))
        {
            message = "No visible ordinary channel to export. Show a channel in the Channels pane.";
            return null;
        }

        message = composites > 0
            ? $"{composites} composite chart(s) are left out; only source channels are exported."
            : string.Empty;
        return new WaveformCsvExporter(document.Id, document.FilePath, request!.Channels, _readers);
    }

    /// <summary>
    /// The rows the waveform shows over the document's window, read at the given point budget, in
    /// the given theme and time axis; null without a window or a visible channel.
    /// </summary>
    public async Task<WaveformViewportSnapshot?> CaptureVisibleWaveformAsync(
        RecordingDocument document,
        WaveformTheme theme,
        WaveformDisplayPreferences preferences,
        int pointBudget,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(preferences);
        if (document.State.Window is not { } window)
            return null;
        var request = new WaveformRenderRequest(document, window, document.State.Presentations.VisibleSourceChannels(), pointBudget, theme);
        if (request.Signal is not { } signal)
            return null;
        var series = await _loader.PrepareAsync(signal, document, theme, pointBudget, cancellationToken);
        var rows = request.Presentation.Project(series).Where(row => row.Series.Count > 0).ToArray();
        return new WaveformViewportSnapshot(rows, window.StartSeconds, window.EndSeconds, theme)
        {
            TimeAxis = RecordingTimeAxisFactory.Create(document, preferences.DefaultTimeDisplayMode),
            DifferentiateTracesByPattern = preferences.DifferentiateTracesByPattern,
        };
    }

    /// <summary>
    /// The HTML report of the document with the chosen sections: the metadata (with identification
    /// only when chosen), the captured waveform, the given annotations and measurement rows.
    /// </summary>
    public static RecordingReportExporter Report(
        RecordingDocument document,
        RecordingReportOptions options,
        WaveformViewportSnapshot? waveform,
        IReadOnlyList<AnnotationExportRow> annotations,
        IReadOnlyList<MeasurementCsvRow> measurements)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);
        var size = WaveformImageExportSizing.Calculate(waveform?.RowCount ?? 0, WaveformImageResolutionPreset.Standard);
        return new RecordingReportExporter(new RecordingReportModel(
            $"Recording report: {document.DisplayName}",
            document.DisplayName,
            DateTimeOffset.Now,
            document.State.Window?.StartSeconds,
            document.State.Window?.EndSeconds,
            options,
            ReportMetadataModel.From(document.Recording, document.Channels, options.IncludeSensitiveIdentification),
            waveform is null ? null! : new ReportWaveformModel(waveform, size.Width, size.Height),
            new ReportAnnotationsModel(annotations),
            new ReportMeasurementsModel(measurements)));
    }

    /// <summary>Runs one export of the document into <paramref name="path"/>, replacing the file.</summary>
    public Task<ExportResult> RunAsync(RecordingDocument document, IExporter exporter, string path)
    {
        ArgumentNullException.ThrowIfNull(document);
        var coordinator = _coordinators.For(document.Id);
        if (_observed.Add(document.Id))
            coordinator.StatusChanged += (sender, status) => StatusChanged?.Invoke(sender, status);
        return coordinator.RunAsync(
            exporter,
            new AtomicFileExportDestination(new ExportDestinationRequest(path, ExportOverwritePolicy.Overwrite)));
    }
}
