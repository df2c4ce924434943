/*
 * Builds the status text for a chart's Y scale from its calibration, falling back to "chart" for a
 * blank name, with a fixed prompt when no chart is selected.
 */
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

public static class AmplitudeScaleStatusFormatter
{
    public static string Empty => "Y scale: select a chart";

    public static string Format(ChartCalibration calibration)
    {
        ArgumentNullException.ThrowIfNull(calibration);
        string chart = string.IsNullOrWhiteSpace(calibration.ChartName)
            ? "chart" : calibration.ChartName.Trim();
        return $"Y scale ({chart}): {calibration.StateLabel} · {calibration.StatusRange}";
    }
}
