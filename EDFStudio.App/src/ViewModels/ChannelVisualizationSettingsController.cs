using EDFStudio.Core.Workspace;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Applies a visualization style to a single channel presentation.
/// </summary>
public static class ChannelVisualizationSettingsController
{
    /// <summary>
    /// Validates the document, presentation and source channel identity, then applies the style.
    /// Returns Unchanged when the style was already in effect.
    /// </summary>
    public static ChannelVisualizationSettingsApplyResult Apply(
        RecordingDocument document,
        PresentationItemId presentationId,
        ChannelVisualizationStyle style)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(style);
        ChannelPresentationState state = document.State.Presentations;
        int? sourceIndex = state.GetSourceChannelIndex(presentationId);
        // Rejects an id from another document, an unknown or negative index, an index past the
        // channel list, and annotation channels, which take no style.
        if (presentationId.DocumentId != state.DocumentId
            || sourceIndex is null or < 0
            || sourceIndex.Value >= document.Channels.Count
            || document.Channels[sourceIndex.Value].IsAnnotation)
        {
            return ChannelVisualizationSettingsApplyResult.Unavailable;
        }

        // A false return means the style was already in effect, reported as Unchanged instead of
        // Applied.
        return !state.SetVisualizationStyle(presentationId, style)
            ? ChannelVisualizationSettingsApplyResult.Unchanged
            : ChannelVisualizationSettingsApplyResult.Applied;
    }
}
