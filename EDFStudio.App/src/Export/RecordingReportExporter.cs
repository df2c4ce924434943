using System.Text;
using EDFStudio.Rendering;

namespace EDFStudio.App.Export;

/// <summary>
/// The single-file standalone HTML recording report exporter. It
/// assembles the HTML document from the already-captured
/// <see cref="RecordingReportModel"/> and pushes the rasterization plus the UTF-8 encoding
/// onto the thread pool, so the UI stays responsive.
/// </summary>
/// <remarks>
/// The report is deliberately NOT streamed: the rasterization decides whether the single-file
/// waveform image was included, and it runs here in the exporter rather than on
/// the caller. The bytes still go through <see cref="IExporter"/>, so the progress and
/// cancellation behaviour is shared with the CSV formats.
/// </remarks>
public sealed class RecordingReportExporter : IExporter
{
    private readonly RecordingReportModel _model;

    /// <summary>Initializes the exporter over an already-captured model.</summary>
    /// <param name="model">The captured report model.</param>
    public RecordingReportExporter(RecordingReportModel model)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
    }

    /// <summary>Per-file-type label.</summary>
    public ExportKind Kind => new("recording-report");

    /// <inheritdoc />
    public async Task<long> WriteAsync(Stream output, IProgress<ExportProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(progress);

        // Indeterminate until the document exists, since its final size is unknown before
        // rendering.
        progress.Report(ExportProgress.Indeterminate(0));
        cancellationToken.ThrowIfCancellationRequested();

        var bytes = await Task.Run(() =>
        {
            byte[]? png = null;
            // The image is rendered only when the section is requested and a waveform was
            // captured; otherwise a null image is passed to the generator.
            if (_model.Options.Includes(ReportSection.Waveform) &&
                _model.Waveform is { } waveform)
            {
                png = WaveformViewportImageExporter.RenderPng(waveform.Snapshot, waveform.Width, waveform.Height);
            }

            // Checked between rasterization and HTML generation, the two slow steps, so a cancel
            // during rendering skips generation.
            cancellationToken.ThrowIfCancellationRequested();
            var html = RecordingReportHtmlGenerator.Render(_model, png);
            return ExportFormatting.Utf8WithoutBom.GetBytes(html);
        }, cancellationToken).ConfigureAwait(false);

        // Checked again after the background work so a cancel that arrived late writes nothing to
        // the output.
        cancellationToken.ThrowIfCancellationRequested();
        await output.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Progress is reported in bytes, not rows, and reaches completion only after the flush.
        progress.Report(ExportProgress.Determinate(bytes.Length, bytes.Length));
        return bytes.Length;
    }
}
