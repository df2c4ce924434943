/*
 * Computes WCAG 2.x contrast ratios between colors. Hex strings are parsed into WPF Color values,
 * and each RGB channel is linearized and weighted into a relative luminance. Two luminances are
 * then combined into a ratio that callers can compare against the 4.5 and 3.0 thresholds. Alpha is
 * parsed but never enters the luminance, so a translucent color is measured as if it were opaque.
 */
using System.Globalization;
using System.Windows.Media;

namespace EDFStudio.App.Accessibility;

/// <summary>Deterministic WCAG 2.x contrast calculation for declared themed color pairs.</summary>
public static class ColorContrast
{
    public const double NormalTextThreshold = 4.5;
    public const double LargeTextOrNonTextThreshold = 3.0;

    /// <summary>
    /// Linearizes one sRGB channel by first scaling it to 0..1. Values at or below 0.03928 use the
    /// linear segment, and values above it use the 2.4 power curve, so 0 maps to 0 and 255 maps to
    /// 1.
    /// </summary>
    private static double Channel(byte value)
    {
        double normalized = value / 255.0;
        return normalized <= 0.03928
            ? normalized / 12.92
            : Math.Pow((normalized + 0.055) / 1.055, 2.4);
    }

    public static double RelativeLuminance(byte r, byte g, byte b) =>
        (0.2126 * Channel(r)) + (0.7152 * Channel(g)) + (0.0722 * Channel(b));

    public static double RelativeLuminance(Color color) => RelativeLuminance(color.R, color.G, color.B);

    /// <summary>
    /// Argument order doesn't matter, because the larger luminance is always the numerator. The
    /// 0.05 offsets keep the result finite and within 1 to 21; for example, white 1.0 against black
    /// 0.0 gives 1.05 / 0.05 = 21.
    /// </summary>
    public static double Ratio(double luminanceA, double luminanceB)
    {
        var light = Math.Max(luminanceA, luminanceB);
        var dark = Math.Min(luminanceA, luminanceB);
        return (light + 0.05) / (dark + 0.05);
    }

    public static double Ratio(Color foreground, Color background) =>
        Ratio(RelativeLuminance(foreground), RelativeLuminance(background));

    /// <summary>Parses #RRGGBB or #AARRGGBB as sRGB.</summary>
    public static Color FromHex(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        // The leading '#' is optional, and TrimStart strips any number of them. Lengths other than
        // 6 or 8 fall through to the FormatException, and non-hex digits make byte.Parse throw.
        var value = hex.TrimStart('#');
        if (value.Length == 8)
        {
            return Color.FromArgb(
                byte.Parse(value[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                byte.Parse(value[2..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                byte.Parse(value[4..6], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                byte.Parse(value[6..8], NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        if (value.Length == 6)
        {
            return Color.FromRgb(
                byte.Parse(value[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                byte.Parse(value[2..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                byte.Parse(value[4..6], NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        throw new FormatException($"Unsupported hex color '{hex}'.");
    }

    public static double Ratio(string foregroundHex, string backgroundHex) =>
        Ratio(FromHex(foregroundHex), FromHex(backgroundHex));
}
