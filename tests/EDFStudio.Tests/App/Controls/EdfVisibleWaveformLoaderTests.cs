using EDFStudio.App.Controls;
using EDFStudio.Rendering;
using EDFStudio.Tests.Rendering;
using Xunit;

namespace EDFStudio.Tests.App.Controls;

/// <summary>The waveform view's series come from the file through the reader session.</summary>
public sealed class EdfVisibleWaveformLoaderTests : IDisposable
{
    private readonly RecordingFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public async Task VisibleSignals_AreReadOverTheWindow_ReducedToTheBudget_WithTheirScaleRange()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        document.State.AmplitudeScale.SetChannelManual(0, -100, 100);
        var loader = new EdfVisibleWaveformLoader(_files.Sessions);

        var raw = await loader.PrepareAsync(document, RenderingFixtures.Theme, pointBudget: 100);
        var reduced = await loader.PrepareAsync(document, RenderingFixtures.Theme, pointBudget: 4);

        // 3 s at 10 Hz on both signals; the annotation channel is not drawn.
        Assert.Equal(["EEG Fp1", "EEG Fp2"], raw.Select(series => series.ChannelLabel));
        Assert.Equal(30, raw[0].Length);
        Assert.Equal(1.1, raw[0].Xs[11], 9);
        Assert.Equal(16.5, raw[0].Ys[11], 1);
        Assert.Equal((RenderingFixtures.Red, RenderingFixtures.Blue), (raw[0].Color, raw[1].Color));
        Assert.Equal((-100d, 100d), (raw[0].EffectiveRange!.Value.Minimum, raw[0].EffectiveRange!.Value.Maximum));
        Assert.Null(raw[1].EffectiveRange);
        Assert.Equal(WaveformRenderingMethod.RawSamples, raw[0].RenderingProvenance.Method);
        Assert.Equal(4, reduced[0].Length);
        Assert.Equal(WaveformRenderingMethod.MinMaxEnvelope, reduced[0].RenderingProvenance.Method);
        Assert.Equal(43.5, reduced[0].Ys.Max(), 1);
        Assert.Equal(2.9, reduced[0].Xs[^1], 9);
    }
}
