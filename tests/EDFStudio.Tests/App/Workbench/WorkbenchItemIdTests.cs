/*
 * Checks that workbench item ids for documents and tool panes survive conversion to their Value
 * string and back through FromSerialized, keeping the IsDocument flag. Ids stay distinct: two
 * fresh recording ids differ, and each pane in WorkbenchToolPane.All has its own id.
 */
using EDFStudio.App.Workbench;
using EDFStudio.Core.Workspace;
using Xunit;

namespace EDFStudio.Tests.App.Workbench;

public sealed class WorkbenchItemIdTests
{
    [Fact]
    public void DocumentAndToolPaneIds_RoundTripThroughTheirSerializedForm()
    {
        var document = WorkbenchItemId.ForDocument(RecordingDocumentId.Create());
        var restoredDocument = WorkbenchItemId.FromSerialized(document.Value);
        Assert.Equal(document, restoredDocument);
        Assert.True(restoredDocument.IsDocument);
        Assert.NotEqual(document, WorkbenchItemId.ForDocument(RecordingDocumentId.Create()));

        var pane = WorkbenchItemId.FromSerialized(WorkbenchToolPane.Channels.ItemId.Value);
        Assert.Equal(WorkbenchToolPane.Channels.ItemId, pane);
        Assert.False(pane.IsDocument);
        // Comparing the distinct count with All.Count catches any two panes that share an id.
        Assert.Equal(WorkbenchToolPane.All.Count, WorkbenchToolPane.All.Select(p => p.ItemId).Distinct().Count());
    }
}
