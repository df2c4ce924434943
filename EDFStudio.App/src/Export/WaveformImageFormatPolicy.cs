/*
 * Maps each WaveformImageFormat to its file extension, save-dialog filter string and export kind,
 * throwing for any value other than Png and Jpeg. A new format needs a case in each of the three
 * maps.
 */
using EDFStudio.Rendering;

namespace EDFStudio.App.Export;

/// <summary>File filter, extension, and export-kind mapping for waveform image saves.</summary>
public static class WaveformImageFormatPolicy
{
    public static string Extension(WaveformImageFormat format) => format switch
    {
        WaveformImageFormat.Png => "png",
        WaveformImageFormat.Jpeg => "jpg",
        _ => throw Unknown(format),
    };

    /// <summary>
    /// Filters use the pipe-separated description|pattern form of Windows file dialogs; JPEG
    /// accepts both .jpg and .jpeg while Extension returns jpg.
    /// </summary>
    public static string FileFilter(WaveformImageFormat format) => format switch
    {
        WaveformImageFormat.Png => "PNG images (*.png)|*.png",
        WaveformImageFormat.Jpeg => "JPEG images (*.jpg;*.jpeg)|*.jpg;*.jpeg",
        _ => throw Unknown(format),
    };

    public static ExportKind ExportKind(WaveformImageFormat format) => format switch
    {
        WaveformImageFormat.Png => new ExportKind("waveform-png"),
        WaveformImageFormat.Jpeg => new ExportKind("waveform-jpeg"),
        _ => throw Unknown(format),
    };

    /// <summary>
    /// Returns rather than throws so each switch arm can use a throw expression of its own.
    /// </summary>
    private static ArgumentOutOfRangeException Unknown(WaveformImageFormat format) =>
        new(nameof(format), format, "Unknown waveform image format.");
}
