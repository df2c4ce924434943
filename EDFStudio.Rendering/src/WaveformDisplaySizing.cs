namespace EDFStudio.Rendering;

/// <summary>Pure, testable sizing rules for the three explicit waveform density modes.</summary>
public static class WaveformDisplaySizing
{
    public const double CompactRowHeight = 96.0;
    public const double NormalRowHeight = 140.0;
    public const double DetailedRowHeight = 190.0;
    public const double FitAllMinimumRowHeight = 72.0;

    /// <summary>
    /// Row height for a density mode. Only FitAll depends on viewport and row count; it splits the
    /// viewport evenly but never goes below 72, e.g. 600 over 10 rows gives 72 rather than 60.
    /// </summary>
    public static double MinimumRowHeight(
        WaveformRowDensity density,
        double viewportHeight,
        int rowCount)
    {
        // NaN, infinities and negatives are rejected even when the chosen mode ignores the
        // viewport height.
        if (!double.IsFinite(viewportHeight) || viewportHeight < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(viewportHeight));
        }
        if (rowCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rowCount));
        }
        // FitAll with zero rows falls through to the normal height, which avoids dividing by zero.
        return density switch
        {
            WaveformRowDensity.Compact => CompactRowHeight,
            WaveformRowDensity.Detailed => DetailedRowHeight,
            WaveformRowDensity.FitAll when rowCount > 0 => Math.Max(
                FitAllMinimumRowHeight,
                viewportHeight / rowCount),
            _ => NormalRowHeight
        };
    }

    /// <summary>
    /// A stable label width for every channel, derived from the longest
    /// currently known display label.
    /// </summary>
    public static double AutoFitLabelWidth(
        IEnumerable<string> labels,
        bool includeSourceNumber)
    {
        ArgumentNullException.ThrowIfNull(labels);
        // An empty sequence counts as one empty label, which is whitespace and so measures as the
        // placeholder text length; whitespace labels measure the same way.
        var longest = labels
            .DefaultIfEmpty(string.Empty)
            .Max(label => string.IsNullOrWhiteSpace(label)
                ? "Unnamed channel".Length
                : label.Trim().Length);
        // Approximate glyph width plus margins and the optional source number.
        return Math.Clamp(16.0 + (longest + (includeSourceNumber ? 5 : 0)) * 7.2, WaveformDisplayPreferences.MinimumLabelGutterWidth, WaveformDisplayPreferences.MaximumLabelGutterWidth);
    }

    /// <summary>Shortens a label by replacing its middle with an ellipsis so
    /// that both its start and end remain visible.</summary>
    public static string MiddleEllipsis(string value, int maximumCharacters)
    {
        // The same placeholder as the width calculation, so widths and shortened text agree.
        var text = string.IsNullOrWhiteSpace(value)
            ? "Unnamed channel"
            : value.Trim();
        // Below three characters there is no room for an ellipsis, so the text is simply cut; a
        // negative limit yields an empty string.
        if (maximumCharacters < 3)
        {
            return text[..Math.Min(text.Length, Math.Max(0, maximumCharacters))];
        }
        if (text.Length <= maximumCharacters)
        {
            return text;
        }

        // One character is reserved for the ellipsis; an odd remainder goes to the start, e.g.
        // "ABCDEFGHIJ" with limit 6 keeps 3 leading and 2 trailing characters: "ABC…IJ".
        var available = maximumCharacters - 1;
        var prefix = (available + 1) / 2;
        var suffix = available - prefix;
        return string.Concat(
            text.AsSpan(0, prefix),
            "…",
            text.AsSpan(text.Length - suffix));
    }
}
