using System.Windows;
using EDFStudio.App.ViewModels;

namespace EDFStudio.App.Services;

/// <summary>Uses WPF's platform clipboard adapter for the application's clipboard boundary.</summary>
public sealed class WpfClipboardService : IClipboardService
{
    /// <inheritdoc />
    public bool TrySetText(string text)
    {
        try
        {
            // Empty text leaves the clipboard untouched but still counts as success.
            if (string.IsNullOrEmpty(text)) return true;
            Clipboard.SetText(text);
            return true;
        }
        catch (Exception)
        {
            // Clipboard access can fail because another process owns the platform clipboard.
            return false;
        }
    }
}
