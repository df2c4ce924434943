/*
 * Holds per-bin annotation counts across a recording's duration, with the total and the busiest
 * bin, and renders a one-line text summary of them. Bins split the duration evenly, so bin i
 * covers i·duration/BinCount up to (i+1)·duration/BinCount.
 */
using System.Globalization;

namespace EDFStudio.Rendering;

public sealed class OverviewAnnotationDensity
{
    /// <summary>
    /// Keeps the given counts array reference; a peak index of -1 means no bin has a count.
    /// </summary>
    internal OverviewAnnotationDensity(int[] counts, int totalAnnotationCount,
        int peakBinIndex, double durationSeconds)
    {
        Counts = counts;
        TotalAnnotationCount = totalAnnotationCount;
        PeakBinIndex = peakBinIndex;
        RecordingDurationSeconds = durationSeconds;
    }

    public IReadOnlyList<int> Counts { get; }
    public int BinCount => Counts.Count;
    public int TotalAnnotationCount { get; }
    public int PeakBinIndex { get; }
    /// <summary>
    /// Guards against the -1 peak index that Empty uses.
    /// </summary>
    public int PeakCount => PeakBinIndex < 0 ? 0 : Counts[PeakBinIndex];
    public double RecordingDurationSeconds { get; }

    public string Describe()
    {
        if (TotalAnnotationCount == 0 || BinCount == 0)
            return "No annotations in the overview";
        // Example: peak bin 5 of 100 bins on a 600 s recording gives 30 to 36 seconds.
        var start = PeakBinIndex * RecordingDurationSeconds / BinCount;
        var end = (PeakBinIndex + 1) * RecordingDurationSeconds / BinCount;
        return string.Format(CultureInfo.InvariantCulture,
            "{0} annotations. Peak density: {1} between {2:0.###} and {3:0.###} seconds",
            TotalAnnotationCount, PeakCount, start, end);
    }

    /// <summary>
    /// No bins, a zero total and peak index -1.
    /// </summary>
    public static OverviewAnnotationDensity Empty { get; } = new([], 0, -1, 0);
}
