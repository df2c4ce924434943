using System.Globalization;
using System.Text;

namespace EDFStudio.App.Export;

/// <summary>Names one export format, e.g. <c>waveform-csv</c>; equal names are the same kind.</summary>
public sealed record ExportKind(string Value)
{
    public override string ToString() => Value;
}

/// <summary>
/// Export progress: rows or bytes completed, out of a known total when the export is determinate.
/// </summary>
public sealed record ExportProgress(long Completed, long? Total)
{
    public bool IsDeterminate => Total is not null;

    public static ExportProgress Determinate(long completed, long total) => new(completed, total);

    public static ExportProgress Indeterminate(long completed) => new(completed, null);
}

/// <summary>
/// The one culture and encoding rule set of every export: invariant numbers and UTF-8
/// without a byte order mark.
/// </summary>
public static class ExportFormatting
{
    public static Encoding Utf8WithoutBom { get; } = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    public static string Integer(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>"R" keeps every double exact when the text is parsed back.</summary>
    public static string RoundTrip(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}

/// <summary>One named metadata value as shown in the metadata CSV and the report.</summary>
public sealed record MetadataField(string Field, string Value);

/// <summary>Pixel size of a waveform image export.</summary>
public readonly record struct WaveformImageOutputSize(int Width, int Height);
