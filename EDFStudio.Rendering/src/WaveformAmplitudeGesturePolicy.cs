namespace EDFStudio.Rendering;

/// <summary>
/// Decides which pointer presses on the waveform ask to fit the amplitude to the visible data.
/// </summary>
public static class WaveformAmplitudeGesturePolicy
{
    /// <summary>A double-click in navigation mode fits the row's amplitude; measurement modes keep their clicks.</summary>
    public static bool FitsVisibleOnClick(WaveformInteractionMode mode, int clickCount) =>
        mode == WaveformInteractionMode.Navigate && clickCount >= 2;
}
