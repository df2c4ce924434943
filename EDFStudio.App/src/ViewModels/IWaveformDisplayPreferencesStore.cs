/*
 * Declares synchronous reading and writing of the waveform display preferences as one whole value.
 */
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

/// <summary>Persists the waveform display preferences.</summary>
public interface IWaveformDisplayPreferencesStore
{
    WaveformDisplayPreferences Read();

    void Write(WaveformDisplayPreferences preferences);
}
