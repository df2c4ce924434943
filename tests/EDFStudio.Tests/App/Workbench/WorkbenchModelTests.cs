/*
 * Tests WorkbenchModel's document list. It covers registration order, refusal of a second document
 * for the same recording, and activation of the first registered document. On removal, the active
 * document is replaced by the last remaining one, ActiveDocumentChanged is raised before
 * DocumentRemoved, and content registered with the removed document is disposed exactly once.
 */
using EDFStudio.App.Workbench;
using EDFStudio.Core.Workspace;
using Xunit;

namespace EDFStudio.Tests.App.Workbench;

public sealed class WorkbenchModelTests
{
    [Fact]
    public void FirstDocumentBecomesActive_LaterOnesKeepRegistrationOrder_DuplicatesAreRefused()
    {
        var model = new WorkbenchModel();
        var a = Document("A");
        var b = Document("B");

        Assert.True(model.TryRegisterDocument(a));
        Assert.True(model.TryRegisterDocument(b));
        // Refused even though the title differs, because it carries a's recording id.
        Assert.False(model.TryRegisterDocument(WorkbenchDocument.ForRecording(a.RecordingId, "A again")));

        Assert.Equal([a, b], model.Documents);
        Assert.Same(a, model.ActiveDocument);
        Assert.True(model.SetActiveDocument(b.Id));
        Assert.Same(b, model.ActiveDocument);
    }

    [Fact]
    public void RemovingTheActiveDocument_ActivatesTheLastRemainingOne_AndDisposesItsContent()
    {
        var model = new WorkbenchModel();
        var a = Document("A");
        var b = Document("B");
        var c = Document("C");
        var content = new Content();
        model.TryRegisterDocument(a);
        model.TryRegisterDocument(b, content);
        model.TryRegisterDocument(c);
        model.SetActiveDocument(b.Id);
        var events = new List<string>();
        model.ActiveDocumentChanged += (_, e) => events.Add("active " + e.Document?.Title);
        model.DocumentRemoved += (_, e) => events.Add("removed " + e.Document?.Title);

        // With a, b and c registered and b active, removing b activates c, the last in order, and
        // the events arrive in that order.
        Assert.True(model.RemoveDocument(b.Id));
        Assert.Equal(["active C", "removed B"], events);
        Assert.Equal(1, content.DisposeCount);

        // Removing a document that is not active leaves c active; removing the last one leaves no
        // active document.
        model.RemoveDocument(a.Id);
        Assert.Same(c, model.ActiveDocument);
        model.RemoveDocument(c.Id);
        Assert.Null(model.ActiveDocument);
        // b is already gone, so removal returns false and its content is not disposed a second
        // time.
        Assert.False(model.RemoveDocument(b.Id));
        Assert.Equal(1, content.DisposeCount);
    }

    private static WorkbenchDocument Document(string title)
        => WorkbenchDocument.ForRecording(RecordingDocumentId.Create(), title);

    /// <summary>
    /// Counts Dispose calls so the test can see that the model disposes registered content once.
    /// </summary>
    private sealed class Content : IDisposable
    {
        public int DisposeCount { get; private set; }

        public void Dispose() => DisposeCount++;
    }
}
