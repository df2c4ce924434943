/*
 * Flattens a ChannelStatisticsResult into read-only properties for display, copying the channel
 * identity, status and reason and unpacking the optional statistics block into separate fields.
 */
using EDFStudio.Core.Measurements;

namespace EDFStudio.App.ViewModels;

public sealed class ChannelStatisticsView
{
    public ChannelStatisticsView(ChannelStatisticsResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        ChannelIndex = result.ChannelIndex;
        Label = result.Label;
        Unit = result.Unit;
        Status = result.Status;
        Reason = result.Reason;

        // When the result carries no statistics, HasStatistics is false, both counts fall back to
        // 0 and every double falls back to NaN, so a zero count alone does not show whether the
        // block was present.
        var stats = result.Statistics;
        HasStatistics = stats != null;
        Count = stats?.Count ?? 0;
        ExcludedNonFinite = stats?.ExcludedNonFinite ?? 0;
        Minimum = stats?.Minimum ?? double.NaN;
        Maximum = stats?.Maximum ?? double.NaN;
        Mean = stats?.Mean ?? double.NaN;
        Rms = stats?.Rms ?? double.NaN;
        PeakToPeak = stats?.PeakToPeak ?? double.NaN;
        StandardDeviation = stats?.StandardDeviation ?? double.NaN;
    }

    public int ChannelIndex { get; }
    public string Label { get; }
    public string Unit { get; }
    public ChannelStatisticsStatus Status { get; }
    public string? Reason { get; }
    public bool HasStatistics { get; }
    public long Count { get; }
    public long ExcludedNonFinite { get; }
    public double Minimum { get; }
    public double Maximum { get; }
    public double Mean { get; }
    public double Rms { get; }
    public double PeakToPeak { get; }
    public double StandardDeviation { get; }
}
