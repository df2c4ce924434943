/*
 * Tests the Channels pane over a four-channel in-memory recording: EEG Fp1, EEG Fp2, ECG and an
 * annotation channel. Actions go through a ChannelTableController bound to the document. Their
 * effects are read from the document's channel and presentation state, and renders are counted
 * through the controller's callback. The tree and flat projections are rebuilt from snapshots, so
 * these tests check ordering, search, grouping and collapse.
 */
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;
using Xunit;

namespace EDFStudio.Tests.App.ViewModels;

/// <summary>The Channels pane's model — visibility, selection, pinning, order, search, grouping.</summary>
public sealed class ChannelsPaneModelTests
{
    private readonly RecordingDocument _document = Recordings.InMemory();
    private readonly ChannelTableController _table;
    private int _renders;

    /// <summary>
    /// The render callback is the only way these tests see which actions asked for a redraw.
    /// </summary>
    public ChannelsPaneModelTests()
    {
        _table = new ChannelTableController(() => _renders++);
        _table.Bind(_document);
    }

    [Fact]
    public void Actions_ChangeVisibilitySelectionAndOrder_RenderingOnlyForWhatIsDrawn()
    {
        var session = _table.Session;

        // Channel 2 is ECG; afterwards it is the only visible channel.
        var showOnly = _table.Execute(session, ChannelAction.ShowOnly, 2);
        // Selection changes nothing that is drawn, so it asks for no render.
        var selectAll = _table.Execute(session, ChannelAction.SelectAll);
        _table.Execute(session, ChannelAction.Pin, 2);
        _table.Execute(session, ChannelAction.MoveUp, 1);

        Assert.Equal([2], _document.State.Channels.VisibleChannels);
        Assert.Equal("Only ECG is visible.", showOnly.Message);
        Assert.Equal([0, 1, 2, 3], _document.State.Channels.SelectedChannels);
        Assert.False(selectAll.RenderRequested);
        // Pinned channel 2 goes first, and channel 1 moved up now sits above 0.
        Assert.Equal([2, 1, 0, 3], _table.Rows.Select(row => row.Index));
        // Show-only and the move of the visible pinned channel render; selection and the move of a
        // hidden channel do not.
        Assert.Equal(2, _renders);
    }

    [Fact]
    public void Visibility_RefusesAnnotationAndUnknownChannels_AndRowsOfAnEarlierBindingGoInert()
    {
        var session = _table.Session;
        var oldRow = _table.Rows[0];

        // Channel 3 is the annotation channel and 9 does not exist; both are refused.
        Assert.False(_table.SetVisible(session, 3, true));
        Assert.False(_table.SetVisible(session, 9, true));
        Assert.False(_table.CanExecute(session, ChannelAction.ShowOnly, 3));
        Assert.True(oldRow.IsVisible);

        // Rebinding replaces the rows. The old row no longer writes to the document, and the old
        // session can no longer run actions.
        _table.Bind(_document);
        oldRow.IsVisible = false;

        Assert.False(oldRow.IsVisible);
        Assert.True(_document.State.Channels.IsVisible(0));
        Assert.False(_table.Execute(session, ChannelAction.HideAll).Available);
    }

    [Fact]
    public void Tree_SearchesLabelsAndUnits_HidesSystemChannels_AndShowsCompositeGroups()
    {
        var presentations = _document.State.Presentations;
        // Merges channels 0 and 1 into one presentation group.
        Assert.True(presentations.TryMerge(
            [presentations.GetCanonicalItemId(0), presentations.GetCanonicalItemId(1)], out var groupId));
        // Hides one child, which gives the group mixed visibility.
        presentations.SetVisibility(presentations.Items.OfType<ChannelPresentationGroup>().Single().Children[1].Id, false);
        var collapsed = new HashSet<PresentationItemId>();

        // Rebuilds the tree from a fresh snapshot each time. Collapse state and the visibility
        // setter are passed in.
        ChannelPresentationTreeResult Project(ChannelQuery query) => ChannelPresentationTreeProjection.Create(
            presentations.CaptureSnapshot(), _table.Rows, query, collapsed.Contains, (id, shown) => presentations.SetVisibility(id, shown));

        var all = Project(ChannelQuery.Default);
        var group = all.Rows[0];
        Assert.Equal(
            [(ChannelTreeRowKind.Group, 0), (ChannelTreeRowKind.GroupMember, 1), (ChannelTreeRowKind.GroupMember, 1), (ChannelTreeRowKind.StandaloneChannel, 0)],
            all.Rows.Select(row => (row.Kind, row.Depth)));
        // With one child shown and one hidden, the group's visibility is null rather than true or
        // false.
        Assert.Null(group.IsVisible);
        // Setting the group visible shows both children, so the next projection reports true.
        group.IsVisible = true;
        Assert.True(Project(ChannelQuery.Default).Rows[0].IsVisible);

        // "mv" matches ECG's unit regardless of case. It is one of four sources.
        var byUnit = Project(ChannelQuery.Default.WithSearch("mv"));
        Assert.Equal(["ECG"], byUnit.Rows.Select(row => row.Label));
        Assert.Equal((1, 4), (byUnit.MatchedSources, byUnit.TotalSources));
        // "eeg 2" is not a substring of "EEG Fp2", yet it matches, so the words are matched
        // separately.
        Assert.Equal(["EEG Fp2"], Project(ChannelQuery.Default.WithSearch("eeg 2")).Rows.Where(row => !row.IsGroup).Select(row => row.Label));
        // System channels such as the annotation channel appear only when asked for.
        Assert.Contains("EDF Annotations", Project(ChannelQuery.Default.WithShowSystemChannels(true)).Rows.Select(row => row.Label));

        collapsed.Add(groupId);
        // Once collapsed, the group row hides its members, leaving the group and the standalone
        // ECG.
        Assert.Equal([true, false], Project(ChannelQuery.Default).Rows.Select(row => row.IsGroup));
    }

    [Fact]
    public void Tree_RowsFollowThePresentationOrder_AfterAPinAndAMoveToTop()
    {
        var presentations = _document.State.Presentations;
        // Projects with nothing collapsed and a visibility setter that does nothing, then returns
        // the labels only.
        IEnumerable<string> Labels() => ChannelPresentationTreeProjection.Create(
            presentations.CaptureSnapshot(), _table.Rows, ChannelQuery.Default, _ => false, (_, _) => { })
            .Rows.Select(row => row.Label);
        Assert.True(presentations.Pin(presentations.GetCanonicalItemId(2)));

        // Pinned ECG comes first; the annotation channel is hidden by default.
        Assert.Equal(["ECG", "EEG Fp1", "EEG Fp2"], Labels());

        // Moved to the top from third place, the row takes the first place and the rows above it
        // shift down by one.
        Assert.True(presentations.Unpin(presentations.GetCanonicalItemId(2)));
        // EEG Fp2 moves from third place to first.
        Assert.True(presentations.MoveToTop(presentations.GetCanonicalItemId(1)));
        Assert.Equal(["EEG Fp2", "ECG", "EEG Fp1"], Labels());
    }

    [Fact]
    public void GroupingByUnit_PutsPinnedFirst_UnitsInSourceOrder_AndAnnotationsLast()
    {
        // Builds a visible row; the label, unit, kind and pin flag vary by call.
        ChannelRowData Row(int index, string label, string unit, bool pinned = false, ChannelRowKind kind = ChannelRowKind.Signal) =>
            new(index, label, unit, "", "", kind, true, false, pinned);
        // "uV" and "UV" differ only in case.
        ChannelRowData[] rows =
        [
            Row(0, "EEG Fp1", "uV"), Row(1, "ECG", "mV"), Row(2, "EEG Fp2", "UV"), Row(3, "Resp", "", pinned: true),
            Row(4, "Pos", ""), Row(5, "EDF Annotations", "", kind: ChannelRowKind.Annotation)
        ];

        var result = ChannelProjection.Project(rows, new ChannelQuery(grouping: ChannelGrouping.ByPhysicalUnit, showSystemChannels: true));

        // The pinned row is listed only under Pinned. The two uV spellings share one group, empty
        // units go under "No unit", and annotations come last.
        Assert.Equal(
            ["Pinned: 3", "uV: 0,2", "mV: 1", "No unit: 4", "Annotations: 5"],
            result.Groups.Select(group => $"{group.Header}: {string.Join(",", group.Rows.Select(row => row.Index))}"));
        // With default grouping, everything falls into a single group.
        Assert.Single(ChannelProjection.Project(rows, ChannelQuery.Default).Groups);
    }
}
