using System.Collections.ObjectModel;

namespace EDFStudio.Rendering;

/// <summary>
/// Renderer-side spectrum model mapped from an already computed Hz spectrum.
/// A logarithmic Y scale is applied for display only by SpectrumSurfaceControl.
/// Frequencies is the X axis; Values are the plotted values; the optional peak
/// marker pair is drawn by the surface.
/// </summary>
public sealed class SpectrumPlotModel
{
    public SpectrumPlotModel(
        IReadOnlyList<double> frequencies,
        IReadOnlyList<double> values,
        string frequencyAxisTitle,
        string valueAxisTitle,
        WaveformColor background,
        WaveformColor axis,
        WaveformColor grid,
        WaveformColor series,
        WaveformColor marker,
        bool hasDominant,
        double dominantFrequency,
        double dominantValue,
        SpectrumYScale yScale = SpectrumYScale.Linear)
    {
        ArgumentNullException.ThrowIfNull(frequencies);
        ArgumentNullException.ThrowIfNull(values);

        // Both lists are copied into arrays, so later changes to the caller's lists do not reach
        // the model.
        Frequencies = new ReadOnlyCollection<double>(frequencies.ToArray());
        Values = new ReadOnlyCollection<double>(values.ToArray());
        // Null titles become empty strings so the surface can assign them directly.
        FrequencyAxisTitle = frequencyAxisTitle ?? string.Empty;
        ValueAxisTitle = valueAxisTitle ?? string.Empty;
        Background = background;
        Axis = axis;
        Grid = grid;
        Series = series;
        Marker = marker;
        HasDominant = hasDominant;
        DominantFrequency = dominantFrequency;
        DominantValue = dominantValue;
        YScale = yScale;
    }

    public IReadOnlyList<double> Frequencies { get; }

    public IReadOnlyList<double> Values { get; }

    public string FrequencyAxisTitle { get; }

    public string ValueAxisTitle { get; }

    public WaveformColor Background { get; }

    public WaveformColor Axis { get; }

    public WaveformColor Grid { get; }

    public WaveformColor Series { get; }

    public WaveformColor Marker { get; }

    public bool HasDominant { get; }

    public double DominantFrequency { get; }

    public double DominantValue { get; }

    /// <summary>Display-only Y scale applied by the surface; defaults to Linear.</summary>
    public SpectrumYScale YScale { get; }

    /// <summary>
    /// Both lists must be non-empty; a model with frequencies but no values is drawn as empty.
    /// </summary>
    public bool HasData => Frequencies.Count > 0 && Values.Count > 0;

    /// <summary>Theme-colored placeholder with no series.</summary>
    public static SpectrumPlotModel EmptyFor(WaveformTheme theme, string frequencyAxisTitle, string valueAxisTitle)
    {
        ArgumentNullException.ThrowIfNull(theme);
        return new SpectrumPlotModel(
            Array.Empty<double>(),
            Array.Empty<double>(),
            frequencyAxisTitle,
            valueAxisTitle,
            theme.Background,
            theme.Axis,
            theme.GridMajor,
            theme.SignalColor(0),
            theme.Measurement,
            false,
            double.NaN,
            double.NaN,
            SpectrumYScale.Linear);
    }
}
