namespace EDFStudio.Core.Edf;

/// <summary>
/// Numeric fields are nullable; a null presumably means the value could not be read from the
/// header.
/// </summary>
public sealed class EdfSignalHeader
{
    public required string Label { get; init; }

    public required string TransducerType { get; init; }

    public required string PhysicalDimension { get; init; }

    public double? PhysicalMinimum { get; init; }

    public double? PhysicalMaximum { get; init; }

    public int? DigitalMinimum { get; init; }

    public int? DigitalMaximum { get; init; }

    public required string Prefiltering { get; init; }

    public int? SamplesPerRecord { get; init; }
}
