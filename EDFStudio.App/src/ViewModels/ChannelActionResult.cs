/*
 * Holds the immutable outcome of a channel action, built only through four factory methods that
 * fix which flag combinations can occur. Both unavailable factories set Available, Changed and
 * RenderRequested to false and copy the reason into Message and UnavailableReason. Both applied
 * factories leave UnavailableReason null. The Order variants always set AffectsOrder to true and
 * AffectsSelection to false, while the other two always leave AffectsOrder false.
 */
namespace EDFStudio.App.ViewModels;

public sealed class ChannelActionResult
{
    private ChannelActionResult(
        bool available,
        bool changed,
        bool renderRequested,
        bool affectsSelection,
        bool affectsOrder,
        int visibleCount,
        int selectedCount,
        string message,
        string? unavailableReason)
    {
        Available = available;
        Changed = changed;
        RenderRequested = renderRequested;
        AffectsSelection = affectsSelection;
        AffectsOrder = affectsOrder;
        VisibleCount = visibleCount;
        SelectedCount = selectedCount;
        Message = message;
        UnavailableReason = unavailableReason;
    }

    public bool Available { get; }
    public bool Changed { get; }
    public bool RenderRequested { get; }
    public bool AffectsSelection { get; }
    public bool AffectsOrder { get; }
    public int VisibleCount { get; }
    public int SelectedCount { get; }
    public string Message { get; }
    public string? UnavailableReason { get; }

    /// <summary>
    /// The reason fills both Message and UnavailableReason, so a caller can show Message whether or
    /// not the action ran.
    /// </summary>
    internal static ChannelActionResult Unavailable(string reason, int visible, int selected) => new(
        false, false, false, false, false, visible, selected, reason, reason);

    /// <summary>
    /// AffectsOrder is fixed false here, which is what separates this result from OrderApplied.
    /// </summary>
    internal static ChannelActionResult Applied(
        bool changed,
        bool renderRequested,
        bool affectsSelection,
        int visible,
        int selected,
        string message) => new(
            true, changed, renderRequested, affectsSelection, false, visible, selected, message, null);

    /// <summary>
    /// This differs from Unavailable only in AffectsOrder being true.
    /// </summary>
    internal static ChannelActionResult OrderUnavailable(string reason, int visible, int selected) => new(
        false, false, false, false, true, visible, selected, reason, reason);

    /// <summary>
    /// AffectsSelection is fixed false, so an order result can never also report a selection
    /// change.
    /// </summary>
    internal static ChannelActionResult OrderApplied(
        bool changed,
        bool renderRequested,
        int visible,
        int selected,
        string message) => new(
            true, changed, renderRequested, false, true, visible, selected, message, null);
}
