/*
 * Builds the status-palette text for the selected waveform tool: a title, a description, a gesture
 * hint, a shortcut and an availability flag. The current measurement phase changes only the hint.
 * Any tool value not matched is presented as Navigate, which also replaces the tool value passed
 * in. When the tool is unavailable, the hint is swapped for a single instruction to open a
 * viewable recording.
 */
using EDFStudio.Core.Measurements;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Presents status-palette text for the Interaction Tools measurement accessories.
/// Owns no workspace state; mapping lives in <see cref="MeasurementGestureRouter"/>.
/// </summary>
public static class InteractionToolPresenter
{
    public static InteractionToolPresentation Present(
        InteractionTool tool,
        MeasurementPhase phase,
        bool isAvailable)
    {
        // Each branch reads only the phases that matter to it. Point checks PointCompleted,
        // TwoPoint checks its draft and completed phases, Region checks RegionDraft, and the
        // Navigate fallback ignores phase entirely.
        var presentation = tool switch
        {
            InteractionTool.Point => new InteractionToolPresentation(
                tool,
                "Point measurement",
                "Read time and amplitude at one point.",
                phase == MeasurementPhase.PointCompleted
                    ? "Click a channel to replace the current point."
                    : "Click a channel to place a point.",
                "Ctrl+2",
                isAvailable),
            InteractionTool.TwoPoint => new InteractionToolPresentation(
                tool,
                "Two-point measurement",
                "Measure time and amplitude differences on one channel.",
                phase switch
                {
                    MeasurementPhase.TwoPointDraft =>
                        "First point placed; click the second point on the same channel, or press Esc to cancel.",
                    MeasurementPhase.TwoPointCompleted =>
                        "Click a channel to begin a new two-point measurement.",
                    _ => "Click the first point, then the second point on the same channel."
                },
                "Ctrl+3",
                isAvailable),
            InteractionTool.Region => new InteractionToolPresentation(
                tool,
                "Region measurement",
                "Measure statistics and frequency content for a time range.",
                phase == MeasurementPhase.RegionDraft
                    ? "Finish the drag to complete the region, or press Esc to cancel."
                    : "Drag across the waveform to select a time range.",
                "Ctrl+4",
                isAvailable),
            _ => new InteractionToolPresentation(
                InteractionTool.Navigate,
                "Navigate",
                "Move through the active recording without creating measurements.",
                "Use the wheel to zoom and drag to pan the waveform.",
                "Ctrl+1",
                isAvailable)
        };

        // The with expression copies the presentation and changes only GestureHint. Title,
        // description and shortcut therefore still show while the tool is disabled.
        return isAvailable
            ? presentation
            : presentation with { GestureHint = "Open a recording with viewable data to enable waveform tools." };
    }
}
