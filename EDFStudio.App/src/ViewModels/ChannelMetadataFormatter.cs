using EDFStudio.Core.Edf;

namespace EDFStudio.App.ViewModels;

/// <summary>Picks the channel a selection inspects and builds its inspection.</summary>
public static class ChannelMetadataFormatter
{
    /// <summary>
    /// A single selected channel is inspected; several selected give the multiple-selection state;
    /// with none selected the active channel is inspected, and without one (or for an index outside
    /// <paramref name="channels"/>) the empty state asks for a selection.
    /// </summary>
    public static ChannelMetadataInspection InspectionForSelection(
        IReadOnlyList<int> selectedChannelIndices,
        int? activeChannelIndex,
        IReadOnlyList<ChannelMetadata> channels)
    {
        ArgumentNullException.ThrowIfNull(selectedChannelIndices);
        ArgumentNullException.ThrowIfNull(channels);

        if (selectedChannelIndices.Count > 1)
        {
            return ChannelMetadataInspection.MultiSelectionState(selectedChannelIndices.Count);
        }

        int? channelIndex = selectedChannelIndices.Count == 1 ? selectedChannelIndices[0] : activeChannelIndex;
        return channelIndex is { } index && index >= 0 && index < channels.Count
            ? ChannelMetadataInspection.ForChannel(channels[index])
            : ChannelMetadataInspection.EmptyState("Select a channel to inspect its metadata.");
    }
}
