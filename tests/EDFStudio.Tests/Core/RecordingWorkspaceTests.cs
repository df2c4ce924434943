/*
 * Tests RecordingWorkspace's list of open documents and the events it raises, using 10 s documents
 * whose display names are their file names. Handlers set up in the constructor log every opened,
 * closed and active-change event into one list, so a test can check event order as well as the
 * final state. The cases cover open order and activation, refusing a repeat open, activating only
 * on a change, closing the active document, and closing all.
 */
using EDFStudio.Core.Workspace;
using Xunit;

namespace EDFStudio.Tests.Core;

public sealed class RecordingWorkspaceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty workspace and
    /// an empty event log.
    /// </summary>
    private readonly RecordingWorkspace workspace_ = new();
    private readonly List<string> events_ = [];

    public RecordingWorkspaceTests()
    {
        workspace_.DocumentOpened += (_, e) => events_.Add("opened " + e.Document.DisplayName);
        workspace_.DocumentClosed += (_, e) => events_.Add("closed " + e.Document.DisplayName);
        workspace_.ActiveDocumentChanged += (_, e) => events_.Add("active " + e.Document.DisplayName);
    }

    /// <summary>
    /// Display names come out as a.edf and so on, because Documents.Create adds the extension to
    /// the path.
    /// </summary>
    private RecordingDocument Open(string name)
    {
        var document = Documents.Create(name, 10);
        workspace_.OpenDocument(document);
        return document;
    }

    [Fact]
    public void OpenDocument_AddsInOpenedOrderAndActivatesTheNewDocument()
    {
        var a = Open("a");
        var b = Open("b");

        Assert.Equal([a, b], workspace_.OpenedDocuments);
        Assert.Same(b, workspace_.ActiveDocument);
        // Each open raises opened and then active, since a newly opened document becomes the
        // active one.
        Assert.Equal(["opened a.edf", "active a.edf", "opened b.edf", "active b.edf"], events_);
        // Opening a document that is already open throws rather than adding it twice.
        Assert.Throws<InvalidOperationException>(() => workspace_.OpenDocument(a));
    }

    [Fact]
    public void SetActiveDocument_RaisesOnlyOnAChange_AndRejectsADocumentNotOpen()
    {
        var a = Open("a");
        Open("b");
        // Clearing drops the open events, so only the activations below are counted.
        events_.Clear();

        workspace_.SetActiveDocument(a.Id);
        // The second call finds a already active and raises nothing.
        workspace_.SetActiveDocument(a.Id);

        Assert.Same(a, workspace_.ActiveDocument);
        Assert.Equal(["active a.edf"], events_);
        Assert.Throws<ArgumentException>(() => workspace_.SetActiveDocument(RecordingDocumentId.Create()));
    }

    [Fact]
    public void CloseDocument_OfTheActiveOne_ActivatesTheLastRemaining()
    {
        var a = Open("a");
        var b = Open("b");
        var c = Open("c");
        workspace_.SetActiveDocument(b.Id);
        events_.Clear();

        // Closing b, the active document, raises closed and then activates c, the last remaining
        // in open order. Closing a, which is not active, raises only closed, and closing it again
        // returns false.
        Assert.True(workspace_.CloseDocument(b.Id));
        Assert.Same(c, workspace_.ActiveDocument);
        Assert.True(workspace_.CloseDocument(a.Id));
        Assert.False(workspace_.CloseDocument(a.Id));

        Assert.Equal(["closed b.edf", "active c.edf", "closed a.edf"], events_);
        Assert.False(workspace_.IsDocumentOpen(b.Id));
        Assert.Equal([c], workspace_.OpenedDocuments);
    }

    [Fact]
    public void CloseAllDocuments_ClosesInOpenedOrderWithoutActivatingOthers()
    {
        Open("a");
        Open("b");
        events_.Clear();

        // The events show closing in open order with no activation in between, leaving no active
        // document.
        workspace_.CloseAllDocuments();

        Assert.Equal(["closed a.edf", "closed b.edf"], events_);
        Assert.Equal(0, workspace_.DocumentCount);
        Assert.Null(workspace_.ActiveDocument);
    }
}
