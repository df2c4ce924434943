/*
 * Renders a captured waveform snapshot to PNG or JPEG bytes at a given width and height and copies
 * them to the output stream. The export kind comes from WaveformImageFormatPolicy, and WriteAsync
 * reports indeterminate progress while rendering, then one determinate report once the bytes are
 * written.
 */
using System.IO;
using EDFStudio.Rendering;

namespace EDFStudio.App.Export;

/// <summary>
/// Deterministic waveform image export. Renders a captured <see cref="WaveformViewportSnapshot"/>
/// headless through <see cref="WaveformViewportImageExporter"/>.
/// </summary>
public sealed class WaveformImageExporter : IExporter
{
    /// <summary>
    /// Quality passed to the JPEG renderer; the PNG path does not use it.
    /// </summary>
    public const int JpegQuality = 92;

    private readonly WaveformViewportSnapshot _snapshot;
    private readonly int _width;
    private readonly int _height;
    private readonly WaveformImageFormat _format;

    public WaveformImageExporter(
        WaveformViewportSnapshot snapshot,
        int width,
        int height,
        WaveformImageFormat format)
    {
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _width = width;
        _height = height;
        _format = format;
    }

    public ExportKind Kind => WaveformImageFormatPolicy.ExportKind(_format);

    public async Task<long> WriteAsync(
        Stream output,
        IProgress<ExportProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(progress);

        progress.Report(ExportProgress.Indeterminate(0));
        cancellationToken.ThrowIfCancellationRequested();

        // Rendering runs on a thread-pool task; the token can stop it from starting but is not
        // passed into the render call itself.
        var bytes = await Task.Run(
            () => _format switch
            {
                WaveformImageFormat.Png => WaveformViewportImageExporter.RenderPng(_snapshot, _width, _height),
                WaveformImageFormat.Jpeg => WaveformViewportImageExporter.RenderJpeg(
                    _snapshot,
                    _width,
                    _height,
                    JpegQuality),
                _ => throw new ArgumentOutOfRangeException(nameof(_format), _format, "Unknown image format."),
            },
            cancellationToken).ConfigureAwait(false);

        // Checked again after rendering so a cancel during the render writes nothing to the
        // stream.
        cancellationToken.ThrowIfCancellationRequested();
        await output.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Done equals total in bytes, since the whole image is written in one call.
        progress.Report(ExportProgress.Determinate(bytes.LongLength, bytes.LongLength));
        return bytes.LongLength;
    }
}
