/*
 * Turns amplitude values into invariant-culture text with no thousands separators and at most six
 * fraction digits, then appends the trimmed unit after a space.
 */
using System.Globalization;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Formatting for signed amplitude deltas (explicit <c>+</c>/<c>-</c>, up to six fraction digits) without
/// thousands separators.
/// </summary>
public static class AmplitudeDeltaFormat
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private const int DisplayDecimals = 6;

    public static string SignedAmplitude(double value, string unit)
    {
        if (double.IsNaN(value))
        {
            return string.Empty;
        }

        // Zero is judged after rounding to six decimals, so 0.0000004 prints as "0" with no sign
        // rather than "+0".
        double rounded = Math.Round(value, DisplayDecimals, MidpointRounding.AwayFromZero);
        var suffix = UnitSuffix(unit);
        if (rounded == 0.0)
        {
            return "0" + suffix;
        }

        // The pattern drops trailing zeros, so 1234.5 prints as "1234.5".
        var magnitude = Math.Abs(value).ToString("0.######", Inv);
        return (value < 0.0 ? "-" : "+") + magnitude + suffix;
    }

    public static string Magnitude(double value, string unit)
    {
        if (double.IsNaN(value))
        {
            return string.Empty;
        }

        return Math.Abs(value).ToString("0.######", Inv) + UnitSuffix(unit);
    }

    private static string UnitSuffix(string unit)
    {
        // A null or blank unit adds nothing; " µV " becomes " µV".
        return string.IsNullOrWhiteSpace(unit) ? string.Empty : " " + unit.Trim();
    }
}
