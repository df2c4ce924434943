using EDFStudio.Core.Measurements;

namespace EDFStudio.App.ViewModels;

/// <summary>Copy text payloads for measurement results (formatter only, no clipboard API).</summary>
public sealed class MeasurementClipboardPayload
{
    /// <summary>
    /// Null inputs become empty strings, so IsEmpty and callers never need to check for null.
    /// </summary>
    public MeasurementClipboardPayload(string text, string tsv)
    {
        Text = text ?? string.Empty;
        Tsv = tsv ?? string.Empty;
    }

    /// <summary>Difference-oriented plain text summary.</summary>
    public string Text { get; }

    /// <summary>Tab-separated Measurement/Value/Unit table with header row.</summary>
    public string Tsv { get; }

    /// <summary>
    /// Empty only when both forms are empty; a payload with just one form still counts as content.
    /// </summary>
    public bool IsEmpty => Text.Length == 0 && Tsv.Length == 0;
}
