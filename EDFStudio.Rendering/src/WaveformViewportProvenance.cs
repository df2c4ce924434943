using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace EDFStudio.Rendering;

/// <summary>
/// Aggregates the waveform packets currently eligible for a viewport. The wording is derived from
/// packet provenance only; it never changes source/display sample values or scientific calculations.
/// </summary>
public sealed record WaveformViewportProvenance(
    bool HasRawSeries,
    bool HasDownsampledSeries,
    int MaximumDisplayPointsPerChannel)
{
    /// <summary>No non-empty waveform packet is visible for the requested viewport.</summary>
    public bool IsEmpty => !HasRawSeries && !HasDownsampledSeries;

    /// <summary>Short viewport label for the compact waveform corner chip.</summary>
    public string Summary =>
        (HasRawSeries, HasDownsampledSeries) switch
        {
            (false, false) => "No waveform samples",
            (true, false) => "Raw samples",
            (false, true) => $"Min/max envelope · {Points(MaximumDisplayPointsPerChannel)} points/channel",
            (true, true) => $"Raw + min/max envelope · up to {Points(MaximumDisplayPointsPerChannel)} points/channel"
        };

    /// <summary>Precise safe-language explanation for current-waveform attribution/UI copy.</summary>
    public string Explanation =>
        (HasRawSeries, HasDownsampledSeries) switch
        {
            (false, false) => "No waveform samples are present in the visible viewport.",
            (_, true) =>
                "Display downsampling preserves extrema for viewing. Source data is unchanged; measurements and analyses use their documented source-sample paths.",
            _ => "The visible trace uses raw samples. Source data and scientific calculation paths are unchanged."
        };

    /// <summary>Builds viewport badge data from the visible series set.</summary>
    public static WaveformViewportProvenance FromSeries(IEnumerable<WaveformSeries> series)
    {
        ArgumentNullException.ThrowIfNull(series);
        // Empty packets are dropped first, so they count as neither raw nor downsampled. ToArray
        // enumerates the input once for the three passes below.
        var nonEmpty = series.Where(item => !item.IsEmpty).Select(item => item.RenderingProvenance).ToArray();
        // Max throws on an empty sequence, hence the zero fallback. With mixed channels of 1,200
        // and 4,000 points the value is 4,000, which is why the mixed label says "up to".
        return new WaveformViewportProvenance(
            nonEmpty.Any(value => !value.IsDownsampled),
            nonEmpty.Any(value => value.IsDownsampled),
            nonEmpty.Length == 0 ? 0 : nonEmpty.Max(value => value.DisplayPointCount));
    }

    /// <summary>
    /// Invariant culture keeps the chip text the same in every locale, so 12000 always shows as
    /// "12,000".
    /// </summary>
    private static string Points(int value) =>
        value.ToString("N0", CultureInfo.InvariantCulture);
}
