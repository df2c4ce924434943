using EDFStudio.App.Services;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Chooses which payload form goes to the clipboard: plain-text summary or TSV table.
/// </summary>
public enum MeasurementCopyKind
{
    Summary,
    Table
}

/// <summary>Bounded status outcome for Copy Summary / Copy Table.</summary>
public sealed class MeasurementCopyOutcome
{
    public MeasurementCopyOutcome(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    public bool Success { get; }

    /// <summary>User-visible status line; never includes clipboard contents.</summary>
    public string Message { get; }
}

/// <summary>
/// Testable copy coordination for Results: uses the same projected display state as
/// the Measurement Results panel ("what-you-see-is-what-you-copy").
/// </summary>
public static class MeasurementResultsCopyCoordinator
{
    /// <summary>
    /// Copies the same formatted state the Results panel shows; outcome messages are status text
    /// only.
    /// </summary>
    public static MeasurementCopyOutcome Copy(
        MeasurementResultsState state,
        MeasurementCopyKind kind,
        IClipboardService clipboard)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(clipboard);

        // Checked before formatting, so an empty state never touches the clipboard.
        if (!state.HasCopyableContent)
            return new MeasurementCopyOutcome(false, "Nothing to copy.");

        var payload = MeasurementResultsFormatter.BuildClipboard(state);
        var text = kind == MeasurementCopyKind.Table ? payload.Tsv : payload.Text;

        // A failed clipboard write is reported as an outcome rather than thrown, so the user can
        // try again.
        if (!clipboard.TrySetText(text))
            return new MeasurementCopyOutcome(false, "Could not copy to the clipboard. Please try again.");

        var what = Describe(kind);
        return new MeasurementCopyOutcome(true, $"Measurement results copied ({what}).");
    }

    /// <summary>
    /// Any kind other than Table is described as "summary", matching the Text payload picked above.
    /// </summary>
    private static string Describe(MeasurementCopyKind kind) => kind switch
    {
        MeasurementCopyKind.Table => "table",
        _ => "summary"
    };
}
