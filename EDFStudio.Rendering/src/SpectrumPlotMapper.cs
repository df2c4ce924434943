namespace EDFStudio.Rendering;

/// <summary>
/// Maps an already computed Hz spectrum into a renderer model: axis titles carry value kind
/// and unit, the plotted series is always the provided array (nothing is recomputed here or in SpectrumSurfaceControl), and
/// an optional peak marker pair is forwarded for the WpfPlot layer.
/// </summary>
public static class SpectrumPlotMapper
{
    public const string FrequencyAxisTitle = "Frequency (Hz)";

    /// <param name="yScale">Display-only flag. Logarithmic applies
    /// only when the plotted values are display-positive (<see cref="SpectrumLogScale.IsApplicable"/>);
    /// otherwise the model reports Linear.</param>
    public static SpectrumPlotModel Map(
        IReadOnlyList<double> frequencies,
        IReadOnlyList<double> values,
        string valueKindLabel,
        string unit,
        int channelIndex,
        WaveformTheme theme,
        bool hasDominant = false,
        double dominantFrequency = double.NaN,
        double dominantValue = double.NaN,
        SpectrumYScale yScale = SpectrumYScale.Linear)
    {
        ArgumentNullException.ThrowIfNull(frequencies);
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(theme);

        // A negative channel index falls back to the first signal color.
        var series = theme.SignalColor(channelIndex < 0 ? 0 : channelIndex);
        // A log request is downgraded to Linear when no value is finite and positive, so the model
        // never asks for a log axis it cannot draw.
        var effectiveScale = yScale == SpectrumYScale.Logarithmic && SpectrumLogScale.IsApplicable(values)
            ? SpectrumYScale.Logarithmic
            : SpectrumYScale.Linear;
        return new SpectrumPlotModel(
            frequencies,
            values,
            FrequencyAxisTitle,
            ValueAxisTitle(valueKindLabel, unit),
            theme.Background,
            theme.Axis,
            theme.GridMajor,
            series,
            theme.Measurement,
            hasDominant,
            dominantFrequency,
            dominantValue,
            effectiveScale);
    }

    public static string ValueAxisTitle(string? valueKindLabel, string? unit)
    {
        // A blank kind becomes "Value" and a blank unit drops the parentheses: ("PSD", "µV²/Hz")
        // gives "PSD (µV²/Hz)".
        var kind = string.IsNullOrWhiteSpace(valueKindLabel) ? "Value" : valueKindLabel.Trim();
        return string.IsNullOrWhiteSpace(unit) ? kind : $"{kind} ({unit})";
    }
}
