/*
 * Builds a channel table and presentation state for an in-memory recording, then checks the status
 * and accessibility texts from ChannelStateSummary.Create, with and without a search filter.
 */
using EDFStudio.App.Shell;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;
using EDFStudio.Tests.App.ViewModels;
using Xunit;

namespace EDFStudio.Tests.App.Shell;

/// <summary>The status lines above the Channels pane's grid.</summary>
public sealed class ChannelStateSummaryTests
{
    [Fact]
    public void Summary_NamesTheActiveChannelAndItsGroup_AndCountsListedShownAndSelected()
    {
        var document = Recordings.InMemory();
        var table = new ChannelTableController(() => { });
        table.Bind(document);
        var presentations = document.State.Presentations;
        // Channels 0 and 1 are merged into a group; its first member is hidden, its second is made
        // active, and that member plus channel 2 are selected. The summary therefore sees an
        // active grouped channel and a selection that spans a group and the top level.
        presentations.TryMerge([presentations.GetCanonicalItemId(0), presentations.GetCanonicalItemId(1)], out _);
        var members = presentations.Items.OfType<ChannelPresentationGroup>().Single().Children;
        presentations.SetVisibility(members[0].Id, false);
        presentations.Activate(members[1].Id);
        presentations.SetSelected([members[1].Id, presentations.GetCanonicalItemId(2)]);

        // Each summary takes a fresh snapshot, the table rows, the tree projection for the query,
        // and whether the query filters.
        ChannelStateSummary Summarize(ChannelQuery query) => ChannelStateSummary.Create(
            presentations.CaptureSnapshot(),
            table.Rows,
            ChannelPresentationTreeProjection.Create(presentations.CaptureSnapshot(), table.Rows, query, _ => false, (_, _) => { }),
            query.IsFiltering);

        var all = Summarize(ChannelQuery.Default);
        var filtered = Summarize(ChannelQuery.Default.WithSearch("ecg"));

        Assert.Equal("Active: EEG Fp2 (in Group 1) · 2 selected", all.ActiveContextText);
        Assert.Equal("4 channels · 2 shown in the waveform", all.TableStatusText);
        // The "ecg" search narrows the match count to 1 but leaves the waveform count at 2, so the
        // filter does not change what is drawn.
        Assert.Equal("1 of 4 channels match the filters · 2 shown in the waveform", filtered.TableStatusText);
        Assert.Equal(
            "Active: EEG Fp2 (in Group 1); 2 rows selected. 1 of 4 channels match the filters; 2 shown in the waveform.",
            filtered.AccessibilityDescription);
    }
}
