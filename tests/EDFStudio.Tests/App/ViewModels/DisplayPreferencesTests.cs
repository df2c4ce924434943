/*
 * Tests that display preferences set through the service are saved to a JSON file and read back by
 * a new service on the same path. A repeated equal Set raises no second Changed event, values are
 * normalized on the way, and a malformed file yields the defaults.
 */
using EDFStudio.App.ViewModels;
using EDFStudio.Rendering;
using Xunit;

namespace EDFStudio.Tests.App.ViewModels;

/// <summary>The waveform display preferences, kept across restarts in their file.</summary>
public sealed class DisplayPreferencesTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, and Dispose deletes it with its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("DisplayPreferencesTests").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SetPreferences_AreReadBackByTheNextStart_AndABadFileGivesTheDefaults()
    {
        // The "nested" folder does not exist yet, so saving has to create it.
        var path = Path.Combine(_folder, "nested", "waveform-display.json");
        var service = new WaveformDisplayPreferencesService(new FileWaveformDisplayPreferencesStore(path));
        var changes = 0;
        service.Changed += (_, _) => changes++;
        Assert.Equal(WaveformDisplayPreferences.Default, service.Current);

        // Significant figures stay at the default: the service applies them process-wide.
        var chosen = WaveformDisplayPreferences.Default with
        {
            LabelGutterWidth = 900, Density = WaveformRowDensity.Compact, DefaultWindowDurationSeconds = 30,
            DefaultTimeDisplayMode = WaveformTimeDisplayMode.Elapsed, WheelControlsAmplitude = true
        };
        service.Set(chosen);
        // The second Set passes an equal value and raises no second Changed event.
        service.Set(chosen);

        var restarted = new WaveformDisplayPreferencesService(new FileWaveformDisplayPreferencesStore(path));
        Assert.Equal(1, changes);
        Assert.Equal(chosen.Normalize(), restarted.Current);
        // The requested gutter width of 900 is clamped to the maximum when normalized.
        Assert.Equal(WaveformDisplayPreferences.MaximumLabelGutterWidth, restarted.Current.LabelGutterWidth);

        // A file that is not valid JSON makes Read fall back to the defaults.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(WaveformDisplayPreferences.Default, new FileWaveformDisplayPreferencesStore(path).Read());
    }
}
