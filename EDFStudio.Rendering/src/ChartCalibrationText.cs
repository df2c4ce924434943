using EDFStudio.Core.Scale;

namespace EDFStudio.Rendering;

/// <summary>
/// Pure formatting for inline chart calibration. Rounded through the single
/// process-wide presentation policy (see <see cref="NumericPresentationPolicy"/>).
/// Isolated from WPF.
/// </summary>
internal static class ChartCalibrationText
{
    public static string Number(double value) => NumericPresentationPolicy.Display(value);

    /// <summary>
    /// A vertical range as the inline calibration shows it: <c>−100 … 100 uV</c>.
    /// </summary>
    public static string Range(AmplitudeRange range, string unit) =>
        $"{Number(range.Minimum)} … {Number(range.Maximum)} {unit}";

    /// <summary>
    /// The same range spelled for accessibility (<c>−100 to 100 uV</c>): the ellipsis a
    /// screen reader announces as "dot dot dot" is the right visual and the wrong
    /// spoken answer.
    /// </summary>
    public static string RangeTo(AmplitudeRange range, string unit) =>
        $"{Number(range.Minimum)} to {Number(range.Maximum)} {unit}";
}
