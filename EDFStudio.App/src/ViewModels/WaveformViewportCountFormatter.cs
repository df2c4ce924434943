/*
 * Turns one viewport count snapshot into three strings: a compact badge, a subtitle and a
 * screen-reader phrase. Each method returns a fixed empty phrase when the snapshot has no charts.
 * Otherwise it uses a short form when each chart holds one channel, and a longer form naming both
 * chart and channel counts. Numbers use the invariant culture, so the text does not change with
 * the user's locale.
 */
using System.Globalization;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Shared vocabulary for the File ribbon's loaded-channel state and the selected waveform chart's
/// viewport count. Keeping both off one formatter prevents the product from using equivalent
/// phrases with conflicting meanings.
/// </summary>
public static class WaveformViewportCountFormatter
{
    public const string EmptySubtitle = "No channels in view";

    /// <summary>
    /// With one chart per channel, 3 charts in the viewport and 8 enabled channels give "3 of 8".
    /// </summary>
    public static string FormatBadge(WaveformViewportCountSnapshot snapshot)
    {
        if (!snapshot.HasCharts)
        {
            return "No channels";
        }

        return snapshot.IsOneChartPerChannel
            ? string.Create(CultureInfo.InvariantCulture, $"{snapshot.InViewport} of {snapshot.EnabledChannels}")
            : string.Create(CultureInfo.InvariantCulture, $"{snapshot.InViewport} of {snapshot.ChartCount} charts · {snapshot.EnabledChannels} channels");
    }

    public static string FormatSubtitle(WaveformViewportCountSnapshot snapshot)
    {
        if (!snapshot.HasCharts)
        {
            return EmptySubtitle;
        }

        return snapshot.IsOneChartPerChannel
            ? string.Create(CultureInfo.InvariantCulture, $"{snapshot.EnabledChannels} enabled · {snapshot.InViewport} in viewport")
            : string.Create(CultureInfo.InvariantCulture, $"{snapshot.ChartCount} charts · {snapshot.EnabledChannels} channels · {snapshot.InViewport} in viewport");
    }

    public static string FormatAccessible(WaveformViewportCountSnapshot snapshot)
    {
        if (!snapshot.HasCharts)
        {
            // Reuses the subtitle's empty phrase, so sighted and screen-reader users get the same
            // wording.
            return EmptySubtitle;
        }

        return snapshot.IsOneChartPerChannel
            ? string.Create(CultureInfo.InvariantCulture, $"{snapshot.EnabledChannels} channels enabled, {snapshot.InViewport} in the vertical viewport")
            : string.Create(CultureInfo.InvariantCulture, $"{snapshot.ChartCount} charts from {snapshot.EnabledChannels} channels, {snapshot.InViewport} in the vertical viewport");
    }
}
