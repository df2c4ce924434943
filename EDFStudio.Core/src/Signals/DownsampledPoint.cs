using System;

namespace EDFStudio.Core.Signals;

/// <summary>
/// A point in downsampled signal data, keeping a link to the sample it came from.
/// </summary>
/// <remarks>
/// The source-sample index is stored as a <see cref="long"/>: an EDF+ recording can span more than
/// 2.1 billion samples, so an index from a zoomed-out view cannot be narrowed to <see cref="int"/>.
/// </remarks>
/// <param name="SourceIndex">Index of the sample within the full recording.</param>
/// <param name="Value">Sample value, in physical units.</param>
public readonly record struct DownsampledPoint(long SourceIndex, double Value)
{
    /// <summary>
    /// Value is formatted with the current culture, so where the decimal separator is a comma, 1.5
    /// prints as "(7, 1,5)".
    /// </summary>
    public override string ToString() => $"({SourceIndex}, {Value})";
}
