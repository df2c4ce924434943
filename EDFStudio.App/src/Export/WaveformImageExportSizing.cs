namespace EDFStudio.App.Export;

/// <summary>
/// Whole-window image sizing: 1280-pixel base at <see cref="WaveformImageResolutionPreset.Standard"/>,
/// scaled by 2× or 3× for high and print, with predictable total height from row count.
/// </summary>
public static class WaveformImageExportSizing
{
    /// <summary>Base width at the Standard preset; High and Print multiply this value.</summary>
    public const int BaseWidth = 1280;

    /// <summary>Normative row pitch in base pixels.</summary>
    public const int RowHeight = 150;

    /// <summary>Minimum logical viewport height before output scaling.</summary>
    public const int MinimumBaseHeight = 480;

    /// <summary>Largest resolution-preset multiplier (Print).</summary>
    public const int MaximumScale = 3;

    /// <summary>
    /// Maximum base height so the final height (base × <see cref="MaximumScale"/>) stays bounded.
    /// </summary>
    public const int MaximumBaseHeight = 2666;

    /// <summary>
    /// Width depends only on the preset; height is rows × 150, clamped to 480..2666, then scaled.
    /// E.g. 5 rows at High gives 1280×2 by 750×2 = 2560×1500.
    /// </summary>
    public static WaveformImageOutputSize Calculate(int rowCount, WaveformImageResolutionPreset preset)
    {
        var scale = preset switch
        {
            WaveformImageResolutionPreset.Standard => 1,
            WaveformImageResolutionPreset.High => 2,
            WaveformImageResolutionPreset.Print => MaximumScale,
            _ => throw new ArgumentOutOfRangeException(nameof(preset), preset, "Unknown image resolution preset."),
        };

        // Zero or negative row counts are treated as one row, which the minimum height then
        // covers.
        var rows = Math.Max(rowCount, 1);
        // Multiplying in long avoids overflow for very large row counts before clamping.
        var baseHeight = (int)Math.Clamp(
            (long)rows * RowHeight,
            MinimumBaseHeight,
            MaximumBaseHeight);

        return new WaveformImageOutputSize(BaseWidth * scale, baseHeight * scale);
    }
}
