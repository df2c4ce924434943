using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Shell;

/// <summary>
/// The status lines above the Channels pane's grid: which channel is active and how many are
/// selected, how many channels the table lists and how many the waveform shows, and one sentence
/// of both for screen readers.
/// </summary>
public sealed class ChannelStateSummary
{
    private ChannelStateSummary(string activeContextText, string tableStatusText, string accessibilityDescription)
    {
        ActiveContextText = activeContextText;
        TableStatusText = tableStatusText;
        AccessibilityDescription = accessibilityDescription;
    }

    /// <summary>For example "Active: EEG Fp1 (in Frontal) · 2 selected".</summary>
    public string ActiveContextText { get; }

    /// <summary>For example "4 channels · 3 shown in the waveform", or "1 of 4 channels match the filters · …".</summary>
    public string TableStatusText { get; }

    public string AccessibilityDescription { get; }

    public static ChannelStateSummary Create(
        ChannelPresentationTreeSnapshot snapshot,
        IReadOnlyList<ChannelRow> rows,
        ChannelPresentationTreeResult result,
        bool isFiltering)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(result);

        var channels = snapshot.Items
            .SelectMany(node => node is ChannelPresentationGroup group ? group.Children : [(ChannelPresentationChannel)node])
            .ToArray();
        // The active member is always a channel; the active row is its group when it sits in one.
        var activeChannel = channels.FirstOrDefault(channel => channel.Id == snapshot.ActiveMemberId);
        var activeGroup = snapshot.Items.OfType<ChannelPresentationGroup>().FirstOrDefault(group => group.Id == snapshot.ActiveRowId);
        var activeLabel = activeChannel is null
            ? null
            : rows.FirstOrDefault(row => row.Index == activeChannel.SourceChannelIndex)?.Label ?? $"Channel {activeChannel.SourceChannelIndex}";
        var active = activeLabel is null
            ? "No active channel"
            : activeGroup is null ? $"Active: {activeLabel}" : $"Active: {activeLabel} (in {activeGroup.DisplayName})";
        var selected = snapshot.SelectedItems.Count;

        // Shown counts source channels, so a duplicated presentation of one channel counts once.
        var shown = channels.Where(channel => snapshot.IsVisible(channel.Id)).Select(channel => channel.SourceChannelIndex).Distinct().Count();
        var listed = isFiltering
            ? $"{result.MatchedSources} of {Count(result.TotalSources, "channel")} match the filters"
            : Count(result.TotalSources, "channel");

        return new ChannelStateSummary(
            $"{active} · {selected} selected",
            $"{listed} · {shown} shown in the waveform",
            $"{active}; {Count(selected, "row")} selected. {listed}; {shown} shown in the waveform.");
    }

    private static string Count(int count, string noun) => $"{count} {noun}{(count == 1 ? string.Empty : "s")}";
}
