/*
 * Describes one signal channel's header fields and derives the linear mapping from stored digital
 * values to physical units.
 */
namespace EDFStudio.Core.Edf;

public class ChannelMetadata
{
    public required int Index { get; init; }
    public required string Label { get; init; }
    public required string TransducerType { get; init; }
    public required string PhysicalDimension { get; init; }
    public required double PhysicalMinimum { get; init; }
    public required double PhysicalMaximum { get; init; }
    public required int DigitalMinimum { get; init; }
    public required int DigitalMaximum { get; init; }
    public required string Prefiltering { get; init; }
    public required int SamplesPerRecord { get; init; }

    public double SampleRate { get; set; }
    public long TotalSamples { get; set; }

    /// <summary>How samples are stored in the file, e.g. "Int16", when known.</summary>
    public string? RawSampleFormat { get; set; }

    /// <summary>
    /// Physical value = digital × PhysicalScale + PhysicalOffset; for physical 0 to 100 and digital
    /// -50 to 50, scale is 100 / 100 = 1 and offset is 0 - (-50 × 1) = 50, so digital -50 maps to
    /// 0.
    /// </summary>
    public double PhysicalScale => (PhysicalMaximum - PhysicalMinimum) / (DigitalMaximum - DigitalMinimum);
    public double PhysicalOffset => PhysicalMinimum - DigitalMinimum * PhysicalScale;

    /// <summary>
    /// Matches case-insensitively anywhere in the label, so any label containing either substring
    /// counts as an annotation channel.
    /// </summary>
    public bool IsAnnotation =>
        Label.Contains("annotation", StringComparison.OrdinalIgnoreCase) ||
        Label.Contains("edf annot", StringComparison.OrdinalIgnoreCase);
}
