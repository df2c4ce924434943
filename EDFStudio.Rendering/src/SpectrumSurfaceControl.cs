using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.TickGenerators;
using ScottPlot.WPF;

namespace EDFStudio.Rendering;

/// <summary>
/// WPF adapter over <see cref="SpectrumPlotModel"/>: draws the already computed Hz spectrum only
/// (it never recomputes the spectrum) and reports the hover cursor as (frequency, value) from
/// the model. Logarithmic scale converts the plotted series to log10 for display only; the peak
/// marker and the cursor position use the same converted values.
/// </summary>
public partial class SpectrumSurfaceControl : UserControl
{
    private const float SpectrumLineWidth = 2f;
    private const float DominantMarkerSize = 9f;

    private SpectrumPlotModel? _model;
    private Crosshair? _cursor;
    private double[] _plottedValues = Array.Empty<double>();

    public SpectrumSurfaceControl()
    {
        InitializeComponent();
        Plot.MouseMove += OnPlotMouseMove;
        Plot.MouseLeave += OnPlotMouseLeave;
        SetModel(null);
    }

    /// <summary>Cursor frequency/value, raised on each hover update and with null when the cursor is cleared.</summary>
    public event EventHandler<SpectrumCursorSample?>? CursorChanged;

    public SpectrumPlotModel? Model => _model;

    public void SetModel(SpectrumPlotModel? model)
    {
        _model = model;
        _cursor = null;
        // Empty until the series is built: a leftover converted array from a prior model
        // would let OnPlotMouseMove index past the new series.
        _plottedValues = Array.Empty<double>();

        var plot = Plot.Plot;
        // Clearing removes the old series, marker and crosshair; _cursor was nulled above because
        // its plottable is gone.
        plot.Clear();
        ApplyColors(plot, model);
        plot.Axes.Bottom.Label.Text = model?.FrequencyAxisTitle ?? SpectrumPlotMapper.FrequencyAxisTitle;
        plot.Axes.Left.Label.Text = model?.ValueAxisTitle ?? "Value";

        if (model is not null && model.HasData)
        {
            var logarithmic = model.YScale == SpectrumYScale.Logarithmic;
            // The plotted array is always a fresh copy, so log conversion never changes the
            // model's values.
            _plottedValues = logarithmic
                ? SpectrumLogScale.ToLog10(model.Values)
                : model.Values.ToArray();

            ApplyLeftTickGenerator(plot, logarithmic);

            var series = plot.Add.Scatter(model.Frequencies.ToArray(), _plottedValues);
            series.Color = ToScottPlot(model.Series);
            series.LineWidth = SpectrumLineWidth;
            series.MarkerSize = 0f;
            series.LegendText = string.Empty;

            if (model.HasDominant && double.IsFinite(model.DominantFrequency)
                                  && double.IsFinite(model.DominantValue))
            {
                var markerValue = logarithmic
                    ? Math.Log10(Math.Max(model.DominantValue, SpectrumLogScale.Floor(model.Values)))
                    : model.DominantValue;
                var markerSeries = plot.Add.Scatter(
                    new[] { model.DominantFrequency },
                    new[] { markerValue });
                markerSeries.Color = ToScottPlot(model.Marker);
                markerSeries.MarkerSize = DominantMarkerSize;
                markerSeries.MarkerShape = MarkerShape.FilledDiamond;
                markerSeries.LineWidth = 0f;
                markerSeries.LegendText = string.Empty;
            }

            // The crosshair is added last, after the series and marker, and hidden until the first
            // hover.
            _cursor = plot.Add.Crosshair(0, 0);
            _cursor.IsVisible = false;
            _cursor.LineColor = ToScottPlot(model.Marker);
            _cursor.LineWidth = 1f;

            // Autoscale runs after all plottables are added so the marker and series are both in
            // range.
            plot.Axes.AutoScale();
        }

        Plot.Refresh();
    }

    /// <summary>
    /// Linear keeps the normal numeric tick generator. Logarithmic uses integer-only ticks on the
    /// log10 values with log minor ticks, labelled with 10^value through
    /// NumericPresentationPolicy.Display. Display only.
    /// </summary>
    private static void ApplyLeftTickGenerator(Plot plot, bool logarithmic)
    {
        if (!logarithmic)
        {
            plot.Axes.Left.TickGenerator = new NumericAutomatic();
            return;
        }

        plot.Axes.Left.TickGenerator = new NumericAutomatic
        {
            MinorTickGenerator = new LogMinorTickGenerator(),
            // Only whole-exponent (10^k) values become labels.
            IntegerTicksOnly = true,
            LabelFormatter = value => NumericPresentationPolicy.Display(Math.Pow(10d, value)),
        };
    }

    private void OnPlotMouseMove(object? sender, MouseEventArgs e)
    {
        var model = _model;
        if (model is null || !model.HasData || _cursor is null)
        {
            return;
        }

        var pixel = Plot.GetPlotPixelPosition(e);
        var coordinates = Plot.Plot.GetCoordinates(pixel);
        // Bins are resolved from the model's raw values; the crosshair's height comes from the
        // plotted, possibly log, array so it sits on the drawn line.
        var sample = SpectrumCursorMapper.Resolve(model.Frequencies, model.Values, coordinates.X);
        // The length check guards against a hover arriving before the series array matches the
        // model.
        if (sample is null || sample.Value.BinIndex >= _plottedValues.Length)
        {
            ClearCursor();
            return;
        }

        _cursor.Position = new Coordinates(sample.Value.FrequencyHz, _plottedValues[sample.Value.BinIndex]);
        _cursor.IsVisible = true;
        Plot.Refresh();
        // The event carries the raw sample value, not the log value used for drawing.
        CursorChanged?.Invoke(this, sample);
    }

    private void OnPlotMouseLeave(object? sender, MouseEventArgs e)
    {
        ClearCursor();
    }

    private void ClearCursor()
    {
        // Refresh only when the crosshair was visible, but always raise the event so listeners see
        // the clear.
        if (_cursor is not null && _cursor.IsVisible)
        {
            _cursor.IsVisible = false;
            Plot.Refresh();
        }

        CursorChanged?.Invoke(this, null);
    }

    private static void ApplyColors(Plot plot, SpectrumPlotModel? model)
    {
        // A null model gets a fully transparent background.
        var background = model is null ? new Color(0, 0, 0, 0) : ToScottPlot(model.Background);
        plot.FigureBackground.Color = background;
        plot.DataBackground.Color = background;

        if (model is not null)
        {
            plot.Grid.MajorLineColor = ToScottPlot(model.Grid);
            plot.Axes.Color(ToScottPlot(model.Axis));
        }
    }

    private static Color ToScottPlot(WaveformColor color) =>
        new(color.Red, color.Green, color.Blue, byte.MaxValue);
}
