/*
 * Holds one chart's amplitude calibration and turns it into short labels, showing only the unit
 * text when no range is known and marking shared-by-unit ranges.
 */
namespace EDFStudio.Rendering;

public sealed record ChartCalibration(
    string ChartName,
    ChartCalibrationState State,
    EDFStudio.Core.Scale.AmplitudeRange Range,
    string Unit,
    bool HasKnownRange)
{
    public const string MissingUnit = "unit not specified";
    public const string MixedUnits = "mixed units";

    /// <summary>
    /// Any unlisted state value also reads "Auto".
    /// </summary>
    public string StateLabel => State switch
    {
        ChartCalibrationState.Automatic => "Auto",
        ChartCalibrationState.Manual => "Manual",
        ChartCalibrationState.SharedByUnit => "Shared by unit",
        _ => "Auto",
    };

    public string CompactRange
    {
        get
        {
            var value = HasKnownRange ? ChartCalibrationText.Range(Range, Unit) : Unit;
            // For example, a shared chart with no known range and Unit "mixed units" yields
            // "shared · mixed units".
            return State == ChartCalibrationState.SharedByUnit ? "shared · " + value : value;
        }
    }

    public string StatusRange => HasKnownRange ? ChartCalibrationText.RangeTo(Range, Unit) : Unit;
}
