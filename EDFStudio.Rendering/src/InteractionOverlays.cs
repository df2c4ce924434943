using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>Recording-scoped cursor and selection marks to stamp over the rendered charts.</summary>
/// <remarks>Marks are in the mapped time-base (seconds from the recording start), inside the window.
/// The rendering service (re)stamps them on every render, so the overlays always match that chart
/// and follow the strips when the window pans/zooms.</remarks>
public sealed class InteractionOverlays : System.IEquatable<InteractionOverlays>
{
    /// <summary>The shared "nothing to stamp" value.</summary>
    public static readonly InteractionOverlays Empty = new(null, null, null, null);

    public InteractionOverlays(
        RecordingDocumentId recording,
        double? cursorSeconds,
        double? selectionStartSeconds,
        double? selectionEndSeconds,
        bool selectionOutsideWindow = false)
    {
        Recording = recording;
        CursorSeconds = cursorSeconds;
        SelectionStartSeconds = selectionStartSeconds;
        SelectionEndSeconds = selectionEndSeconds;
        SelectionOutsideWindow = selectionOutsideWindow;
    }

    /// <summary>The recording these marks belong to; overlays never cross recording boundaries.</summary>
    public RecordingDocumentId Recording { get; }

    public double? CursorSeconds { get; }

    public double? SelectionStartSeconds { get; }

    public double? SelectionEndSeconds { get; }

    /// <summary>True when the selection exists but lies outside the mapped window (e.g. it was made
    /// while zoomed elsewhere): there is nothing to stamp inside the current window, but the chart
    /// tooltip must still say why there is no marquee instead of implying there is no selection.</summary>
    public bool SelectionOutsideWindow { get; }

    public bool HasCursor => CursorSeconds is not null;

    /// <summary>
    /// A selection counts only when its end is strictly after its start. A zero-length or reversed
    /// pair is treated as no selection, so nothing is stamped.
    /// </summary>
    public bool HasSelection =>
        SelectionStartSeconds is not null && SelectionEndSeconds is not null
        && SelectionEndSeconds.Value > SelectionStartSeconds.Value;

    /// <summary>
    /// SelectionOutsideWindow is not part of this test, so an overlay holding only an off-window
    /// selection is still empty.
    /// </summary>
    public bool IsEmpty => !HasCursor && !HasSelection;

    /// <summary>
    /// Every field takes part, including the recording and the off-window flag, so identical marks
    /// on two recordings are unequal. Two absent values compare equal.
    /// </summary>
    public bool Equals(InteractionOverlays? other) =>
        other is not null
        && object.Equals(Recording, other.Recording)
        && System.Nullable.Equals(CursorSeconds, other.CursorSeconds)
        && System.Nullable.Equals(SelectionStartSeconds, other.SelectionStartSeconds)
        && System.Nullable.Equals(SelectionEndSeconds, other.SelectionEndSeconds)
        && SelectionOutsideWindow == other.SelectionOutsideWindow;

    public override bool Equals(object? obj) => Equals(obj as InteractionOverlays);

    /// <summary>
    /// Hashes exactly the fields that Equals compares, so equal overlays share a hash.
    /// </summary>
    public override int GetHashCode() =>
        System.HashCode.Combine(Recording, CursorSeconds, SelectionStartSeconds, SelectionEndSeconds, SelectionOutsideWindow);

    /// <summary>
    /// "off-window" appears only when there is no stampable selection. Seconds print with at most
    /// three decimals, so 12.3456 shows as 12.346.
    /// </summary>
    public override string ToString() =>
        $"InteractionOverlays(cursor={CursorSeconds?.ToString("0.###") ?? "none"}, "
        + $"selection={(HasSelection ? $"[{SelectionStartSeconds:0.###}, {SelectionEndSeconds:0.###}]" : SelectionOutsideWindow ? "off-window" : "none")})";
}
