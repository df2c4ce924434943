/*
 * Event data that gives listeners waveform display preferences already passed through Normalize.
 */
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

public sealed class WaveformDisplayPreferencesChangedEventArgs : EventArgs
{
    public WaveformDisplayPreferencesChangedEventArgs(WaveformDisplayPreferences preferences)
    {
        // Only the result of Normalize is stored, so handlers never see the raw argument.
        Preferences = preferences.Normalize();
    }

    public WaveformDisplayPreferences Preferences { get; }
}
