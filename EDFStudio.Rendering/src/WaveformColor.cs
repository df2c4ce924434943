namespace EDFStudio.Rendering;

/// <summary>
/// Opaque RGB display color used by the waveform and spectrum themes; drawing adds full alpha.
/// </summary>
public readonly record struct WaveformColor(byte Red, byte Green, byte Blue)
{
    /// <summary>Takes the red, green and blue channels of a WPF color; its alpha is dropped.</summary>
    public static WaveformColor FromMediaColor(System.Windows.Media.Color color) =>
        new(color.R, color.G, color.B);
}
