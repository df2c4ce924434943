/*
 * Counts annotation onsets into equal-width time bins sized to the available pixel width, for the
 * overview density display. Onsets that are non-finite, negative or past the end of the recording
 * are skipped. If none remain, the shared Empty density is returned.
 */
namespace EDFStudio.Rendering;

public static class OverviewAnnotationDensityBinner
{
    public const double PixelsPerBin = 3;
    public const int MaximumBinCount = 512;

    public static OverviewAnnotationDensity Build(
        IReadOnlyList<double> annotationOnsetsSeconds, double recordingDurationSeconds,
        double availableWidth)
    {
        // Null or empty onsets, or a non-positive or non-finite duration or width, give Empty.
        if (annotationOnsetsSeconds is null || annotationOnsetsSeconds.Count == 0
            || !double.IsFinite(recordingDurationSeconds) || recordingDurationSeconds <= 0
            || !double.IsFinite(availableWidth) || availableWidth <= 0)
        {
            return OverviewAnnotationDensity.Empty;
        }

        // One bin per 3 pixels, kept between 1 and 512; e.g. width 900 gives 300 bins and width
        // 2000 gives 512.
        var binCount = Math.Clamp((int)Math.Floor(availableWidth / PixelsPerBin), 1,
            MaximumBinCount);
        var counts = new int[binCount];
        var total = 0;
        var peakIndex = -1;
        var peakCount = 0;
        foreach (var onset in annotationOnsetsSeconds)
        {
            if (!double.IsFinite(onset) || onset < 0 || onset > recordingDurationSeconds)
                continue;
            // An onset exactly at the end goes into the last bin. Others are scaled by the bin
            // count and truncated, e.g. 45 s of 600 s with 300 bins lands in bin 22.
            var bin = onset >= recordingDurationSeconds ? binCount - 1 :
                Math.Min((int)(onset / recordingDurationSeconds * binCount), binCount - 1);
            var value = ++counts[bin];
            total++;
            // The peak moves only on a strictly larger count, so ties keep the bin that reached
            // that count first.
            if (value <= peakCount)
                continue;
            peakCount = value;
            peakIndex = bin;
        }
        // If every onset was skipped, Empty is returned rather than all-zero counts.
        return total == 0 ? OverviewAnnotationDensity.Empty :
            new OverviewAnnotationDensity(counts, total, peakIndex, recordingDurationSeconds);
    }
}
