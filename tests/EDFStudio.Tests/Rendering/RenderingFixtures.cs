/*
 * Supplies rendering tests with channel metadata, waveform series and a fixed theme, all built in
 * code. Channels makes any number of alike EEG channels at a chosen rate and length. Sine and
 * Samples make series whose x values lie in [0, 1) s. Rows takes a snapshot of a
 * ChannelPresentationState and a request for the first second, builds a WaveformPresentationPlan
 * from them and projects the given series onto its rows.
 */
using EDFStudio.Core.Edf;
using EDFStudio.Core.Signals;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;

namespace EDFStudio.Tests.Rendering;

/// <summary>Channels, series and a theme for rendering tests, without a file.</summary>
internal static class RenderingFixtures
{
    /// <summary>
    /// Red and Blue are also the theme's series colours, so tests can compare drawn colours against
    /// these fields.
    /// </summary>
    public static readonly WaveformColor White = new(255, 255, 255);
    public static readonly WaveformColor Red = new(220, 0, 0);
    public static readonly WaveformColor Blue = new(0, 0, 220);

    public static WaveformTheme Theme { get; } = new(
        White, new(200, 200, 200), new(230, 230, 230), new(0, 0, 0), new(0, 128, 0),
        new(0, 0, 0), new(0, 0, 255), new(255, 128, 0), [Red, Blue]);

    /// <summary>
    /// TotalSamples is rate × seconds, for example 10000 for 100 Hz over 100 s, as the navigation
    /// tests use.
    /// </summary>
    public static ChannelMetadata[] Channels(int count, double sampleRate = 100, int seconds = 10) =>
        Enumerable.Range(0, count).Select(index => new ChannelMetadata
        {
            Index = index, Label = "EEG " + index, TransducerType = "", PhysicalDimension = "uV",
            PhysicalMinimum = -500, PhysicalMaximum = 500, DigitalMinimum = -32768, DigitalMaximum = 32767,
            Prefiltering = "", SamplesPerRecord = (int)sampleRate, SampleRate = sampleRate,
            TotalSamples = (long)(sampleRate * seconds)
        }).ToArray();

    /// <summary>A sine of the given amplitude over [0, 1) s at 100 Hz.</summary>
    public static WaveformSeries Sine(int channel, WaveformColor color, double amplitude)
    {
        // x runs 0, 0.01, …, 0.99, and the sine completes 3 cycles over that second.
        var xs = Enumerable.Range(0, 100).Select(i => i / 100d).ToArray();
        var ys = xs.Select(x => amplitude * Math.Sin(2 * Math.PI * 3 * x)).ToArray();
        return new WaveformSeries(channel, "EEG " + channel, "uV", xs, ys, color);
    }

    /// <summary>The given samples spread evenly over [0, 1) s.</summary>
    public static WaveformSeries Samples(int channel, params double[] ys) =>
        new(channel, "EEG " + channel, "uV", ys.Select((_, i) => i / (double)ys.Length).ToArray(), ys, Red);

    /// <summary>The presentation's rows over the first second, projected onto the given series.</summary>
    public static IReadOnlyList<WaveformPresentationSeriesRow> Rows(
        ChannelPresentationState presentation, ChannelMetadata[] channels, params WaveformSeries[] series)
    {
        // The request covers 0..1 s and names only the channels the series belong to.
        var request = VisibleSignalRequest.Create(
            RecordingDocumentId.Create(), ActiveTimeWindow.Create(0, 1), channels, series.Select(item => item.ChannelIndex));
        // A fresh snapshot is taken on each call, so the rows reflect any merges made before it.
        return WaveformPresentationPlan.Create(presentation.CaptureSnapshot(), request, null).Project(series);
    }
}
