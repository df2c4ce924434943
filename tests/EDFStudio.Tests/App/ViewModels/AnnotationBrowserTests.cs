/*
 * Tests the annotation browser's pure projections over a fixed set of six items. They cover
 * search, filters, sorting with source order as tiebreak, grouping of repeated texts and drilling
 * into a group. They also cover step navigation by stable identity and building export snapshots
 * by scope and provenance.
 */
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;
using Xunit;

namespace EDFStudio.Tests.App.ViewModels;

/// <summary>The annotations browser — search, filter, sort, summarize, navigate, export snapshot.</summary>
public sealed class AnnotationBrowserTests
{
    /// <summary>
    /// Onsets are 5, 1, 9, 3, 7 and 2. Arousal lasts 2 s and Note lasts 1 s; the rest are points.
    /// Only Note carries a Guid, and the tests later report it with User provenance.
    /// </summary>
    private static readonly AnnotationBrowserItem[] Items =
    [
        new(new AnnotationOverlay(5, 0, "Spike", 0)),
        new(new AnnotationOverlay(1, 2, "Arousal", 1)),
        new(new AnnotationOverlay(9, 0, "spike", 2)),
        new(new AnnotationOverlay(3, 0, "Spike", 3)),
        new(new AnnotationOverlay(7, 0, "Spike", 4)),
        new(new AnnotationOverlay(2, 1, "Note", 0, Guid.NewGuid())),
    ];

    private static string Texts(IEnumerable<IAnnotationBrowserRow> rows) => string.Join(",", rows.Select(row => row.DisplayText));

    [Fact]
    public void Project_SearchesFiltersAndSorts_WithSourceOrderBreakingTies()
    {
        // The search is trimmed and ignores case, so " SPIKE " matches both "Spike" and "spike":
        // four items, ordered by onset.
        var spikes = AnnotationBrowserProjector.Project(Items, new AnnotationBrowserQuery { SearchText = " SPIKE " }, null);
        var byText = AnnotationBrowserProjector.Project(Items, new AnnotationBrowserQuery { SortField = AnnotationSortField.Text }, null);
        var durations = AnnotationBrowserProjector.Project(Items, new AnnotationBrowserQuery { EventFilter = AnnotationEventFilter.Duration }, null);
        // With a window of 2.5..7, Arousal (1–3) and Note (2–3) overlap it, so they count. The
        // point at 7 sits on the window's end and is left out.
        var visible = AnnotationBrowserProjector.Project(
            Items, new AnnotationBrowserQuery { VisibleWindowOnly = true }, ActiveTimeWindow.Create(2.5, 7));
        // In the range 0..2, only Arousal overlaps. Note starts exactly at 2 and is excluded.
        var ranged = AnnotationBrowserProjector.Project(
            Items, new AnnotationBrowserQuery { TimeRange = new AnnotationTimeRange(ActiveTimeWindow.Create(0, 2)) }, null);

        Assert.Equal([3d, 5, 7, 9], spikes.Select(item => item.OnsetSeconds));
        Assert.Equal("Arousal,Note,Spike,spike,Spike,Spike", Texts(byText));
        // Equal texts compared without case keep their source order: indexes 0, 2, 3 and 4.
        Assert.Equal([0, 2, 3, 4], byText.Skip(2).Select(item => item.SourceIndex));
        Assert.Equal("Arousal,Note", Texts(durations));
        Assert.Equal([1d, 2, 3, 5], visible.Select(item => item.OnsetSeconds));
        Assert.Equal("Arousal", Texts(ranged));
    }

    [Fact]
    public void ProjectRows_SummarizesThreeOrMoreRepeats_AndDrillsIntoAGroup()
    {
        var query = new AnnotationBrowserQuery { SummarizeRepeated = true };

        // Three identical "Spike" texts fold into one group row. Lower-case "spike" stays
        // separate, so the texts are grouped by exact match.
        var summary = AnnotationBrowserProjector.ProjectRows(Items, query, null);
        var group = Assert.IsType<AnnotationBrowserGroup>(summary.Rows[2]);
        // Passing the group's key expands it, so the rows are just that group's members.
        var drill = AnnotationBrowserProjector.ProjectRows(Items, query, null, group.Key);

        Assert.Equal("Arousal,Note,Spike (×3),spike", Texts(summary.Rows));
        Assert.Equal(("3 s – 7 s", "Point", "Recording"), (group.DisplayOnset, group.DisplayKind, group.Provenance));
        // Members still lists all six items, even though the rows are summarized.
        Assert.Equal(6, summary.Members.Count);
        Assert.Equal([3d, 5, 7], drill.Members.Select(item => item.OnsetSeconds));
        Assert.Equal(drill.Members, drill.Rows);
        Assert.Equal("User", summary.Rows[1].Provenance);
    }

    [Fact]
    public void Navigation_StepsByStableIdentity_WithoutWrapping()
    {
        var rows = AnnotationBrowserProjector.Project(Items, new AnnotationBrowserQuery(), null);

        // A null current item stepping forward lands on the first row. An unknown identity
        // stepping back lands on the last row.
        Assert.Same(rows[0], AnnotationBrowserNavigation.Move(rows, null, 1));
        Assert.Same(rows[^1], AnnotationBrowserNavigation.Move(rows, "unknown", -1));
        Assert.Same(rows[3], AnnotationBrowserNavigation.Move(rows, rows[2].StableIdentity, 1));
        // Stepping past the end gives null instead of wrapping round.
        Assert.Null(AnnotationBrowserNavigation.Move(rows, rows[^1].StableIdentity, 1));
        // Only steps of one are accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => AnnotationBrowserNavigation.Move(rows, null, 2));
    }

    [Fact]
    public void ExportSnapshot_TakesTheChosenScopeAndProvenance()
    {
        // The filtered set is the first two items: Spike at 5 and Arousal.
        var filtered = Items.Take(2).ToArray();

        // User-only over all items keeps just the Note, the one item with a Guid.
        var user = AnnotationExportProjector.CreateSnapshot(AnnotationExportScope.All, AnnotationExportProvenance.UserOnly, Items, filtered, []);
        var recorded = AnnotationExportProjector.CreateSnapshot(AnnotationExportScope.Filtered, AnnotationExportProvenance.RecordingOnly, Items, filtered, []);

        var row = Assert.Single(user);
        Assert.Equal((2d, 1d, true, "Note", true), (row.OnsetSeconds, row.DurationSeconds, row.IsDurationEvent, row.Text, row.IsUserAnnotation));
        // Recording annotations are identified by "source:" plus their source index.
        Assert.Equal(["source:0", "source:1"], recorded.Select(r => r.StableIdentity));
        // With an empty selection, the Selected scope exports nothing.
        Assert.Empty(AnnotationExportProjector.CreateSnapshot(AnnotationExportScope.Selected, AnnotationExportProvenance.Both, Items, filtered, []));
    }
}
