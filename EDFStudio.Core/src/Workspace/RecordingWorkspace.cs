namespace EDFStudio.Core.Workspace;

/// <summary>
/// The open recording documents, in opened order, and the active one.
/// </summary>
/// <remarks>
/// Each command updates the workspace fully before raising its events, so handlers see the new
/// state: first <see cref="DocumentOpened"/> or <see cref="DocumentClosed"/>, then
/// <see cref="ActiveDocumentChanged"/> when another document became active. When the last active
/// document goes, <see cref="ActiveDocument"/> becomes null without an
/// <see cref="ActiveDocumentChanged"/> event, since there is no document to name.
/// </remarks>
public sealed class RecordingWorkspace
{
    private readonly List<RecordingDocument> _documents = [];

    public event EventHandler<RecordingDocumentEventArgs>? DocumentOpened;

    public event EventHandler<RecordingDocumentEventArgs>? DocumentClosed;

    public event EventHandler<RecordingDocumentEventArgs>? ActiveDocumentChanged;

    /// <summary>A copy of the open documents in opened order, safe to keep while documents close.</summary>
    public IReadOnlyList<RecordingDocument> OpenedDocuments => _documents.ToArray();

    public int DocumentCount => _documents.Count;

    public RecordingDocument? ActiveDocument { get; private set; }

    public bool IsDocumentOpen(RecordingDocumentId id) => Find(id) is not null;

    /// <summary>Adds <paramref name="document"/> after the open ones and makes it active.</summary>
    /// <exception cref="InvalidOperationException">A document with the same id is already open.</exception>
    public void OpenDocument(RecordingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (IsDocumentOpen(document.Id))
        {
            throw new InvalidOperationException("This recording document is already open.");
        }

        _documents.Add(document);
        ActiveDocument = document;
        DocumentOpened?.Invoke(this, new RecordingDocumentEventArgs(document));
        ActiveDocumentChanged?.Invoke(this, new RecordingDocumentEventArgs(document));
    }

    /// <summary>Makes an open document active; activating the active one changes nothing.</summary>
    /// <exception cref="ArgumentException">No open document has this id.</exception>
    public void SetActiveDocument(RecordingDocumentId id)
    {
        ArgumentNullException.ThrowIfNull(id);
        var document = Find(id)
            ?? throw new ArgumentException("The recording document is not open in this workspace.", nameof(id));
        if (ReferenceEquals(document, ActiveDocument))
        {
            return;
        }

        ActiveDocument = document;
        ActiveDocumentChanged?.Invoke(this, new RecordingDocumentEventArgs(document));
    }

    /// <summary>
    /// Closes a document. When it was active, the last remaining document in opened order becomes
    /// active. Returns false, raising nothing, when no open document has this id.
    /// </summary>
    public bool CloseDocument(RecordingDocumentId id)
    {
        ArgumentNullException.ThrowIfNull(id);
        if (Find(id) is not { } document)
        {
            return false;
        }

        _documents.Remove(document);
        RecordingDocument? activated = null;
        if (ReferenceEquals(document, ActiveDocument))
        {
            activated = _documents.LastOrDefault();
            ActiveDocument = activated;
        }

        DocumentClosed?.Invoke(this, new RecordingDocumentEventArgs(document));
        if (activated is not null)
        {
            ActiveDocumentChanged?.Invoke(this, new RecordingDocumentEventArgs(activated));
        }

        return true;
    }

    /// <summary>
    /// Closes every document in opened order. No other document is activated on the way: the active
    /// document is cleared first, and each close raises only <see cref="DocumentClosed"/>.
    /// </summary>
    public void CloseAllDocuments()
    {
        ActiveDocument = null;
        foreach (var document in _documents.ToArray())
        {
            CloseDocument(document.Id);
        }
    }

    private RecordingDocument? Find(RecordingDocumentId id) =>
        _documents.FirstOrDefault(document => document.Id.Equals(id));
}
