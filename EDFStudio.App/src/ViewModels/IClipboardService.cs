namespace EDFStudio.App.ViewModels;

/// <summary>Places text on the clipboard.</summary>
public interface IClipboardService
{
    /// <summary>
    /// The boolean result reports whether the text was placed.
    /// </summary>
    bool TrySetText(string text);
}
