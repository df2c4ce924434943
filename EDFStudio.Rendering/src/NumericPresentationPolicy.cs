using System.Globalization;

namespace EDFStudio.Rendering;

/// <summary>The application-wide numeric display language: values are rounded
/// to significant-figure precision.</summary>
public static class NumericPresentationPolicy
{
    public const int DefaultSignificantFigures = 4;
    public const string MissingUnit = "unit not specified";
    public const string DimensionlessUnit = "unitless";

    /// <summary>The app-wide significant-figures setting used by
    /// <see cref="Display(double)"/>.</summary>
    public static int ConfiguredSignificantFigures => Volatile.Read(ref _configuredSignificantFigures);

    /// <summary>Applies the app-wide significant-digits preference. Throws for a
    /// value outside 2..9.</summary>
    public static void ConfigureSignificantFigures(int significantFigures)
    {
        if (significantFigures is < 2 or > 9)
            throw new ArgumentOutOfRangeException(nameof(significantFigures));
        Volatile.Write(ref _configuredSignificantFigures, significantFigures);
    }

    /// <summary>
    /// The configured precision is read and written with Volatile, so a change made on one thread
    /// reaches formatting on other threads.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private static int _configuredSignificantFigures = DefaultSignificantFigures;

    /// <summary>Rounds to <see cref="ConfiguredSignificantFigures"/> significant
    /// figures (half away from zero) and switches to scientific notation at
    /// 10⁷ and above or below 10⁻⁴ in magnitude. <c>0</c> formats as plain "0".</summary>
    public static string Display(double value)
        => Display(value, ConfiguredSignificantFigures);

    /// <summary>The explicit-precision form; throws for a precision outside 1..9.</summary>
    public static string Display(double value, int significantFigures)
    {
        // The explicit form allows 1 significant figure, but the app-wide setting only accepts 2
        // to 9.
        if (significantFigures is < 1 or > 9)
            throw new ArgumentOutOfRangeException(nameof(significantFigures));
        if (double.IsNaN(value)) return "NaN";
        if (double.IsPositiveInfinity(value)) return "+∞";
        if (double.IsNegativeInfinity(value)) return "−∞";
        if (value == 0) return "0";

        var exponent = (int)Math.Floor(Math.Log10(Math.Abs(value)));
        // Exponents 7 and above or -5 and below switch to scientific notation; the E format trims
        // trailing zeros, e.g. 12345678 with 4 figures gives "1.235E+7".
        if (exponent is >= 7 or <= -5)
            return value.ToString("0." + new string('#', significantFigures - 1) + "E+0", Invariant);

        // Negative decimals round to tens or above; 123456 with 4 figures gives decimals -2, so
        // the result is 123500.
        var decimals = significantFigures - exponent - 1; // may be negative for large values
        var rounded = decimals >= 0
            ? Math.Round(value, decimals, MidpointRounding.AwayFromZero)
            : Math.Round(value / Math.Pow(10, -decimals), 0, MidpointRounding.AwayFromZero)
              * Math.Pow(10, -decimals);
        // Catches a rounded result of zero so that "-0" is never shown.
        if (rounded == 0) return "0"; // rounding-to-zero of a tiny number

        var format = decimals > 0 ? "0." + new string('#', decimals) : "0";
        return rounded.ToString(format, Invariant);
    }

    /// <summary>Like <see cref="Display(double)"/>, but always shows direction:
    /// a "+" for positive values and a typographic minus sign (U+2212) for
    /// negative ones. Zero and NaN stay unsigned.</summary>
    public static string DisplaySigned(double value)
        => DisplaySigned(value, ConfiguredSignificantFigures);

    public static string DisplaySigned(double value, int significantFigures)
    {
        if (!double.IsFinite(value))
            return Display(value, significantFigures);

        // The sign is added separately to the rounded magnitude, so it cannot be lost when
        // rounding changes the magnitude.
        var magnitude = Display(Math.Abs(value), significantFigures);
        if (value == 0)
            return magnitude;

        return value < 0
            ? "−" + magnitude
            : "+" + magnitude;
    }

    /// <summary>Round-trip representation.</summary>
    public static string FullPrecision(double value)
        => value == 0 ? "0" : value.ToString("R", Invariant);

    public static string FullPrecisionSigned(double value)
    {
        if (value == 0) return "0";
        if (double.IsNaN(value)) return "NaN";
        // An ASCII hyphen is used here, unlike the U+2212 minus in DisplaySigned, and infinities
        // are given a sign too.
        return (value < 0 ? "-" : "+") + FullPrecision(Math.Abs(value));
    }

    /// <summary>Formats a fraction as a percentage (0.1234 → "12.34%") with
    /// significant-figure precision; non-finite values fall back to the bare
    /// <see cref="Display(double)"/> form.</summary>
    public static string DisplayPercent(double fraction)
        => double.IsFinite(fraction) ? Display(fraction * 100) + "%" : Display(fraction);

    private static readonly (int exponent, string prefix)[] _engineeringPrefixes =
    {
        (-12, "p"), (-9, "n"), (-6, "µ"), (-3, "m"), (0, ""), (3, "k"), (6, "M"), (9, "G"),
    };

    public static (string Value, string Unit) DisplayEngineering(double value, string unit)
    {
        var u = unit?.Trim() ?? string.Empty;
        // Only the units V, A and W get prefixes; any other unit, zero, or a non-finite value gets
        // plain Display with the trimmed unit.
        if (!double.IsFinite(value) || value == 0 || u is not ("V" or "A" or "W"))
            return (Display(value), u);

        // Rounds the exponent down to a multiple of three; 0.0042 V has exponent -3 and shows as
        // "4.2" with unit "mV".
        var exponent = 3 * (int)Math.Floor(Math.Log10(Math.Abs(value)) / 3);
        // Clamping keeps the exponent inside the prefix table, so Single always finds exactly one
        // entry; 5e-15 is shown as "0.005" with unit "pV".
        exponent = Math.Clamp(exponent, _engineeringPrefixes[0].exponent, _engineeringPrefixes[^1].exponent);
        var prefix = _engineeringPrefixes.Single(p => p.exponent == exponent).prefix;
        return (Display(value / Math.Pow(10, exponent)), prefix + u);
    }
}
