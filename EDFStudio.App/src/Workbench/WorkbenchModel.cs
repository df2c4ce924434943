namespace EDFStudio.App.Workbench;

/// <summary>
/// The single registry of open <see cref="WorkbenchDocument"/>s and the active one —
/// plain domain state with no dock or WPF dependency, so its ordering / active-selection
/// rules can be tested without constructing any view.
/// </summary>
public sealed class WorkbenchModel
{
    /// <summary>Raised after a document is newly registered (never for a re-register of an
    /// existing id, since <see cref="TryRegisterDocument"/> refuses that outright).</summary>
    public event EventHandler<WorkbenchDocumentEventArgs>? DocumentRegistered;

    /// <summary>Raised after a document has been removed from the model, with the document
    /// that was removed. Never raised when the requested id was not registered, so
    /// <see cref="RemoveDocument"/> can be called unconditionally.</summary>
    public event EventHandler<WorkbenchDocumentEventArgs>? DocumentRemoved;

    /// <summary>
    /// Raised when <see cref="ActiveDocument"/> changes — on register (when no document
    /// was active), on removal of the active document, and on an explicit switch to a
    /// different document — with the new active document, or <c>null</c> when none remains.
    /// </summary>
    public event EventHandler<WorkbenchDocumentEventArgs>? ActiveDocumentChanged;

    private readonly Dictionary<WorkbenchItemId, Entry> _entries = new();
    private readonly List<WorkbenchItemId> _order = new();
    private WorkbenchItemId? _activeId;

    /// <summary>Open documents, in registration order (not activation order).</summary>
    public IReadOnlyList<WorkbenchDocument> Documents => _order.Select(id => _entries[id].Document).ToList();

    public int Count => _entries.Count;

    /// <summary>The active document, or <c>null</c> when none is open.</summary>
    public WorkbenchDocument? ActiveDocument =>
        _activeId is { } id && _entries.TryGetValue(id, out var entry) ? entry.Document : null;

    public bool IsRegistered(WorkbenchItemId id) => _entries.ContainsKey(id);

    public WorkbenchDocument? GetDocument(WorkbenchItemId id) => _entries.TryGetValue(id, out var entry) ? entry.Document : null;

    /// <summary>
    /// Registers a newly-opened/reopened document, and activates it when (and only when)
    /// no document is active.
    /// </summary>
    /// <param name="content">
    /// An optional object the model disposes on removal. Never disposed if registration
    /// is refused.
    /// </param>
    /// <returns><c>false</c>, and neither event fires, when a document with the same id
    /// is already registered.</returns>
    public bool TryRegisterDocument(WorkbenchDocument document, IDisposable? content = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (_entries.ContainsKey(document.Id))
        {
            return false;
        }

        _entries[document.Id] = new Entry(document, content);
        _order.Add(document.Id);

        // DocumentRegistered fires before the auto-activation, so handlers see the new document
        // with ActiveDocument still null when it is the first one.
        DocumentRegistered?.Invoke(this, new WorkbenchDocumentEventArgs(document));

        if (_activeId is null)
        {
            SetActive(document.Id);
        }

        return true;
    }

    /// <summary>
    /// Removes a document and disposes its registered content, if any. When the removed
    /// document was active, the last remaining document in <see cref="Documents"/>
    /// becomes active; when none remains, the active document becomes <c>null</c>.
    /// </summary>
    /// <returns><c>false</c>, and neither event fires and no content is disposed, when
    /// the id was not registered, so repeated removal is idempotent.</returns>
    public bool RemoveDocument(WorkbenchItemId id)
    {
        if (!_entries.TryGetValue(id, out var entry))
        {
            return false;
        }

        _entries.Remove(id);
        _order.Remove(id);
        // Content is disposed after the entry leaves both collections but before any event fires.
        // Handlers therefore see a model that no longer contains the document, and its content is
        // already disposed.
        entry.DisposeContent();

        if (_activeId == id)
        {
            // The new active document is the last one in registration order, not the most recently
            // activated. For example, with documents [A, B, C] and B active, removing B activates
            // C. ActiveDocumentChanged fires before DocumentRemoved.
            SetActive(_order.Count > 0 ? _order[^1] : null);
        }

        DocumentRemoved?.Invoke(this, new WorkbenchDocumentEventArgs(entry.Document));
        return true;
    }

    /// <summary>
    /// Switches the active document.
    /// </summary>
    /// <returns><c>false</c>, and <see cref="ActiveDocumentChanged"/> does not fire, when
    /// the id is not registered. Re-activating the already-active id returns <c>true</c>
    /// without raising the event.</returns>
    public bool SetActiveDocument(WorkbenchItemId id)
    {
        if (!_entries.ContainsKey(id))
        {
            return false;
        }

        if (_activeId == id)
        {
            return true;
        }

        SetActive(id);
        return true;
    }

    public void Clear()
    {
        // The loop works on a copy of the order, because RemoveDocument changes _order during
        // iteration. Each removal raises its own events and may reactivate the next remaining
        // document.
        foreach (var id in _order.ToList())
        {
            RemoveDocument(id);
        }
    }

    private void SetActive(WorkbenchItemId? id)
    {
        _activeId = id;

        // The document is looked up from _entries rather than passed in, so a null id, or an id no
        // longer present, reports null.
        var document = id is { } activeId && _entries.TryGetValue(activeId, out var entry) ? entry.Document : null;
        ActiveDocumentChanged?.Invoke(this, new WorkbenchDocumentEventArgs(document));
    }

    /// <summary>One registered document plus its optional disposable content (owned by
    /// this model, disposed exactly once on removal).</summary>
    private sealed class Entry
    {
        private IDisposable? _content;

        public Entry(WorkbenchDocument document, IDisposable? content)
        {
            Document = document;
            _content = content;
        }

        public WorkbenchDocument Document { get; }

        public void DisposeContent()
        {
            // The field is cleared before Dispose is called, so a second DisposeContent call, or a
            // reentrant one, never disposes the same content twice.
            var content = _content;
            _content = null;
            content?.Dispose();
        }
    }
}

/// <summary>Event args for <see cref="WorkbenchModel"/>'s document lifecycle events.</summary>
public sealed class WorkbenchDocumentEventArgs : EventArgs
{
    public WorkbenchDocumentEventArgs(WorkbenchDocument? document) => Document = document;

    public WorkbenchDocument? Document { get; }
}
