/*
 * Each export takes the active document and returns silently when there is none. It then builds or
 * checks its content, asks for options and a path, and hands the exporter to RunExportAsync, which
 * awaits DocumentExports.RunAsync and shows the result. An empty export warns before any save
 * dialog appears. Progress text and the cancel button come from ShowExportStatus. That method
 * records which recording reported last, so the cancel button targets that recording's export.
 */
using System.Windows;
using EDFStudio.App.Controls;
using EDFStudio.App.Export;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;
using Microsoft.Win32;

namespace EDFStudio.App.Shell;

/// <summary>
/// The window's exports of the active recording: each asks what to export and where, then runs
/// through <see cref="DocumentExports"/>; progress and outcome show in the status bar.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Set only by ShowExportStatus from the reporting coordinator and never cleared here, so a
    /// later cancel goes to the last recording that reported.
    /// </summary>
    private RecordingDocumentId? _exportingDocument;

    private async Task ExportVisibleWaveformAsync()
    {
        if (_workspace.ActiveDocument is not { } document)
            return;
        // A null exporter means no ordinary channel is visible. Otherwise the note, either empty
        // or the count of left-out composite charts, is kept for the success message.
        if (_exports.VisibleWaveformCsv(document, out var note) is not { } exporter)
        {
            ShowStatus(WorkspaceStatus.Warning(note));
            return;
        }

        // A null path means the user cancelled, so no export runs.
        if (AskExportPath(document, "Export visible waveform", "-waveform.csv", "CSV files (*.csv)|*.csv") is { } path)
            await RunExportAsync(document, exporter, path, note);
    }

    private async Task ExportMetadataAsync()
    {
        if (_workspace.ActiveDocument is not { } document)
            return;
        // The options dialog comes before the save dialog. Its identification choice is passed to
        // the exporter, and cancelling it ends the export.
        var dialog = new MetadataExportDialog { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        if (AskExportPath(document, "Export recording metadata", "-metadata.csv", "CSV files (*.csv)|*.csv") is { } path)
            await RunExportAsync(document, new MetadataCsvExporter(document.Recording, document.Channels, dialog.IncludeSensitiveIdentification), path);
    }

    private async Task ExportWaveformImageAsync()
    {
        if (_workspace.ActiveDocument is not { } document)
            return;
        // Read at the widest size the dialog offers, so no choice has fewer points than pixels.
        var snapshot = await CaptureVisibleWaveformAsync(document, WaveformImageExportSizing.BaseWidth * WaveformImageExportSizing.MaximumScale);
        // This pattern fails for a null snapshot and for one with no rows alike, so both cases
        // show the same warning.
        if (snapshot is not { RowCount: > 0 })
        {
            ShowStatus(WorkspaceStatus.Warning("No visible waveform to export. Show a channel in the Channels pane."));
            return;
        }

        var dialog = new WaveformImageExportDialog(snapshot.RowCount) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        // The chosen format sets the suggested extension and the filter, so the file name matches
        // what is written.
        var format = dialog.OutputFormat;
        if (AskExportPath(document, "Export waveform image", "-waveform." + WaveformImageFormatPolicy.Extension(format), WaveformImageFormatPolicy.FileFilter(format)) is { } path)
            await RunExportAsync(document, new WaveformImageExporter(snapshot, dialog.OutputWidth, dialog.OutputHeight, format), path);
    }

    /// <summary>The Measurements pane's export (all results or one section), and the menu's.</summary>
    private async Task ExportMeasurementRowsAsync(IReadOnlyList<MeasurementCsvRow> rows)
    {
        // Both the pane and the menu route here, and an empty row list warns instead of opening a
        // save dialog.
        if (_workspace.ActiveDocument is not { } document)
            return;
        if (rows.Count == 0)
        {
            ShowStatus(WorkspaceStatus.Warning("There are no measurement results to export."));
            return;
        }

        if (AskExportPath(document, "Export measurement results", "-measurements.csv", "CSV files (*.csv)|*.csv") is { } path)
            await RunExportAsync(document, new MeasurementCsvExporter(rows), path);
    }

    private async Task GenerateReportAsync()
    {
        if (_workspace.ActiveDocument is not { } document)
            return;
        var dialog = new ReportOptionsDialog { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        var options = dialog.Options;
        // The waveform is captured only for the Waveform section, at the base width. That is a
        // smaller point budget than the image export uses. A null capture is passed on to Report
        // as it is.
        var waveform = options.Includes(ReportSection.Waveform)
            ? await CaptureVisibleWaveformAsync(document, WaveformImageExportSizing.BaseWidth)
            : null;
        // The report lists every annotation of the recording, its own and the user's.
        IReadOnlyList<AnnotationExportRow> annotations = [];
        // Without a view for the document, the annotations section gets an empty list.
        if (options.Includes(ReportSection.Annotations) && ViewOf(document) is { } view)
        {
            var items = view.Annotations.Overlays.Select(overlay => new AnnotationBrowserItem(overlay)).ToArray();
            annotations = AnnotationExportProjector.CreateSnapshot(AnnotationExportScope.All, AnnotationExportProvenance.Both, items, items, []);
        }

        // The measurement rows come from the pane's projection, taken at this moment.
        var measurements = options.Includes(ReportSection.Measurements) ? _measurementsPane.ProjectMeasurementRows() : [];
        if (AskExportPath(document, "Generate recording report", "-report.html", "HTML files (*.html)|*.html") is { } path)
            await RunExportAsync(document, DocumentExports.Report(document, options, waveform, annotations, measurements), path);
    }

    /// <summary>
    /// HasContent builds the payload once to check it, and the exporter builds it again when
    /// writing.
    /// </summary>
    private async Task ExportFrequencyAnalysisAsync()
    {
        if (_workspace.ActiveDocument is not { } document)
            return;
        var exporter = new FrequencyAnalysisExporter(_frequencyPane.State, document.DisplayName, document.FilePath);
        if (!exporter.HasContent)
        {
            ShowStatus(WorkspaceStatus.Warning("There is no frequency analysis result to export."));
            return;
        }

        if (AskExportPath(document, "Export frequency analysis", "-spectrum.txt", "Text files (*.txt)|*.txt") is { } path)
            await RunExportAsync(document, exporter, path);
    }

    /// <summary>
    /// The width becomes a point budget, and the current waveform theme and display preferences
    /// make the capture match the screen. No cancellation token is passed.
    /// </summary>
    private Task<WaveformViewportSnapshot?> CaptureVisibleWaveformAsync(RecordingDocument document, int width) =>
        _exports.CaptureVisibleWaveformAsync(
            document,
            _themeSurface.CurrentWaveformTheme,
            _displayPreferences.Current,
            WaveformPointBudget.FromViewportWidth(width));

    /// <summary>
    /// Returns null when no view is registered under the document's workbench id.
    /// </summary>
    private RecordingDocumentView? ViewOf(RecordingDocument document) =>
        _views.TryGetValue(Workbench.WorkbenchItemId.ForDocument(document.Id), out var view) ? view : null;

    /// <summary>The save dialog confirms replacing an existing file, so the export may overwrite it.</summary>
    private string? AskExportPath(RecordingDocument document, string title, string suffix, string filter)
    {
        // The suggested name is the display name without its extension plus the suffix. For
        // example, "night1.edf" with "-waveform.csv" gives "night1-waveform.csv".
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = System.IO.Path.GetFileNameWithoutExtension(document.DisplayName) + suffix,
            OverwritePrompt = true,
        };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private async Task RunExportAsync(RecordingDocument document, IExporter exporter, string path, string? note = null)
    {
        try
        {
            var result = await _exports.RunAsync(document, exporter, path);
            // The note is appended only on success, as "{result.Message} {note}". A failure shows
            // the result's message alone.
            var message = result.Success && !string.IsNullOrEmpty(note) ? $"{result.Message} {note}" : result.Message;
            ShowStatus(result.Success ? WorkspaceStatus.Info(message) : WorkspaceStatus.Warning(message));
        }
        catch (ObjectDisposedException)
        {
            // The recording closed while its export was being set up.
        }
    }

    /// <summary>
    /// A null coordinator keeps the previously recorded document.
    /// </summary>
    private void ShowExportStatus(DocumentExportCoordinator? coordinator, ExportOperationStatus status)
    {
        if (coordinator is not null)
            _exportingDocument = coordinator.DocumentId;
        var running = status.Kind is ExportOperationStatusKind.Running;
        // A percentage is shown only for determinate progress with a positive total, which avoids
        // dividing by zero. For example, 250 of 1000 shows "message 25%".
        ExportStatusText.Text = status.Progress is { IsDeterminate: true, Total: > 0 } progress
            ? $"{status.Message} {100 * progress.Completed / progress.Total:0}%"
            : status.Message;
        // The cancel button is visible only while the status is Running.
        CancelExportButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CancelExport_Click(object sender, RoutedEventArgs e)
    {
        // Before any status has been reported there is no document to cancel.
        if (_exportingDocument is { } id)
            _exports.Cancel(id);
    }
}
