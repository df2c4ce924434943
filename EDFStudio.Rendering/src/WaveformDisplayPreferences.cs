/*
 * Holds waveform display settings as an immutable record: four positional values plus init-only
 * extras, each extra with its own default. Normalize returns a copy with non-finite numbers reset
 * to defaults, other numbers clamped to the limits declared here, and undefined enum values
 * replaced.
 */
namespace EDFStudio.Rendering;

/// <summary>Rendering-side waveform display defaults. They are not signal-analysis state.</summary>
public sealed record WaveformDisplayPreferences(double LabelGutterWidth, bool AutoFitLabels, bool ShowSourceChannelNumber, WaveformRowDensity Density)
{
    /// <summary>
    /// Normalize clamps the gutter width to this range, so 300 becomes 260, and a NaN or infinite
    /// width becomes 104.
    /// </summary>
    public const double MinimumLabelGutterWidth = 72d;
    public const double MaximumLabelGutterWidth = 260d;
    public const double DefaultLabelGutterWidth = 104d;
    /// <summary>
    /// Normalize clamps the window duration to this range, so 0.05 becomes 0.1, and a non-finite
    /// duration becomes 10.
    /// </summary>
    public const double MinimumDefaultWindowSeconds = 0.1d;
    public const double MaximumDefaultWindowSeconds = 3600d;
    public static WaveformDisplayPreferences Default { get; } = new(DefaultLabelGutterWidth, false, false, WaveformRowDensity.Normal);
    /// <summary>
    /// This 10-second default matches the fallback Normalize uses for non-finite durations.
    /// </summary>
    public double DefaultWindowDurationSeconds { get; init; } = 10d;
    public WaveformTimeDisplayMode DefaultTimeDisplayMode { get; init; } = WaveformTimeDisplayMode.Absolute;
    /// <summary>
    /// Normalize clamps this to 2 through 9, so 12 becomes 9.
    /// </summary>
    public int NumericSignificantFigures { get; init; } = NumericPresentationPolicy.DefaultSignificantFigures;
    public SignalPalettePreference SignalPalette { get; init; } = SignalPalettePreference.Theme;
    /// <summary>
    /// Normalize leaves these flags unchanged.
    /// </summary>
    public bool WheelControlsAmplitude { get; init; }
    public bool ExpandedToolRail { get; init; }
    public bool DifferentiateTracesByPattern { get; init; }

    /// <summary>Brings persisted values back into their valid ranges and falls back to defaults for unknown values.</summary>
    public WaveformDisplayPreferences Normalize() => this with
    {
        LabelGutterWidth = double.IsFinite(LabelGutterWidth) ? Math.Clamp(LabelGutterWidth, MinimumLabelGutterWidth, MaximumLabelGutterWidth) : DefaultLabelGutterWidth,
        Density = Enum.IsDefined(Density) ? Density : WaveformRowDensity.Normal,
        DefaultWindowDurationSeconds = double.IsFinite(DefaultWindowDurationSeconds) ? Math.Clamp(DefaultWindowDurationSeconds, MinimumDefaultWindowSeconds, MaximumDefaultWindowSeconds) : 10d,
        DefaultTimeDisplayMode = Enum.IsDefined(DefaultTimeDisplayMode) ? DefaultTimeDisplayMode : WaveformTimeDisplayMode.Absolute,
        NumericSignificantFigures = Math.Clamp(NumericSignificantFigures, 2, 9),
        SignalPalette = Enum.IsDefined(SignalPalette) ? SignalPalette : SignalPalettePreference.Theme
    };
}
