/*
 * Keeps an in-memory list of user annotations, each of which must lie inside a recording of fixed
 * duration. Edits and deletes use optimistic concurrency: the caller passes the version it last
 * saw, and a mismatch returns Stale without changing anything. Every successful mutation
 * increments Revision, and IsDirty compares it with SavedRevision. Loading from storage replaces
 * the whole list and counts as saved. MarkSaved accepts only the current revision, so edits made
 * after a save started keep the collection dirty. Failures come back as result kinds, not
 * exceptions.
 */
namespace EDFStudio.Core.Annotations;

public sealed class UserAnnotationCollection
{
    /// <summary>
    /// This value is the upper limit for both an annotation's onset and its end. It is set once, in
    /// the constructor.
    /// </summary>
    private readonly double _recordingDurationSeconds;
    private readonly List<UserAnnotation> _items = [];

    public UserAnnotationCollection(double recordingDurationSeconds)
    {
        _recordingDurationSeconds = recordingDurationSeconds;
    }

    public IReadOnlyList<UserAnnotation> Items => _items;
    /// <summary>
    /// Increments once per successful Add, Update, Delete or load, while SavedRevision holds the
    /// last revision that was loaded or marked saved.
    /// </summary>
    public long Revision { get; private set; }
    public long SavedRevision { get; private set; }
    public bool IsDirty => Revision != SavedRevision;

    public UserAnnotationMutationResult Add(UserAnnotationDraft draft, Guid? id = null)
    {
        // Validation runs before the identity check, so a bad draft is reported even when the id
        // is also bad.
        if (!TryValidate(draft, out var normalized, out var error)) return Invalid(error);
        // New annotations start at version 1 and get a fresh Guid unless the caller supplies one.
        var annotation = new UserAnnotation(id ?? Guid.NewGuid(), 1, normalized.OnsetSeconds, normalized.DurationSeconds, normalized.Text);
        // Guid.Empty and ids already present are rejected through a linear scan of the list.
        if (annotation.Id == Guid.Empty || _items.Any(x => x.Id == annotation.Id)) return Invalid("The annotation identity is invalid or already exists.");
        _items.Add(annotation);
        Revision++;
        return Success(annotation, "Annotation added.");
    }

    public UserAnnotationMutationResult Update(Guid id, long expectedVersion, UserAnnotationDraft draft)
    {
        var index = _items.FindIndex(x => x.Id == id);
        if (index < 0) return new(UserAnnotationMutationKind.NotFound, null, "The annotation is no longer available.");
        // On a version mismatch, the current annotation is returned so the caller can show the
        // latest state; Revision is left unchanged.
        if (_items[index].Version != expectedVersion) return new(UserAnnotationMutationKind.Stale, _items[index], "The annotation changed while it was being edited. Reopen it and try again.");
        if (!TryValidate(draft, out var normalized, out var error)) return Invalid(error);
        // The version rises by one, so editing version 3 stores version 4. A second editor still
        // holding 3 then gets Stale.
        var updated = new UserAnnotation(id, expectedVersion + 1, normalized.OnsetSeconds, normalized.DurationSeconds, normalized.Text);
        _items[index] = updated;
        Revision++;
        return Success(updated, "Annotation updated.");
    }

    public UserAnnotationMutationResult Delete(Guid id, long expectedVersion)
    {
        var index = _items.FindIndex(x => x.Id == id);
        if (index < 0) return new(UserAnnotationMutationKind.NotFound, null, "The annotation is no longer available.");
        // Delete needs a matching version too, so an edit made by someone else blocks a stale
        // delete.
        if (_items[index].Version != expectedVersion) return new(UserAnnotationMutationKind.Stale, _items[index], "The annotation changed before it could be deleted.");
        var deleted = _items[index];
        _items.RemoveAt(index);
        Revision++;
        return Success(deleted, "Annotation deleted.");
    }

    public UserAnnotationMutationResult ReplaceFromStorage(IEnumerable<UserAnnotation> annotations)
    {
        ArgumentNullException.ThrowIfNull(annotations);
        var loaded = new List<UserAnnotation>();
        var ids = new HashSet<Guid>();
        // Every entry is checked into a separate list before _items is touched. Any empty id,
        // version below 1, duplicate id or invalid field returns Invalid and leaves the current
        // items and revisions as they were.
        foreach (var annotation in annotations)
        {
            if (annotation.Id == Guid.Empty || annotation.Version < 1 || !ids.Add(annotation.Id))
                return Invalid("The annotation sidecar contains invalid or duplicate identities.");
            if (!TryValidate(new UserAnnotationDraft(annotation.OnsetSeconds, annotation.DurationSeconds, annotation.Text), out var normalized, out var error))
                return Invalid(error);
            // The stored id and version are kept, and only the onset, duration and trimmed text
            // are replaced with their normalized values.
            loaded.Add(annotation with { OnsetSeconds = normalized.OnsetSeconds, DurationSeconds = normalized.DurationSeconds, Text = normalized.Text });
        }
        _items.Clear();
        _items.AddRange(loaded);
        Revision++;
        // Right after a load, IsDirty is false even though Revision moved.
        SavedRevision = Revision;
        return new(UserAnnotationMutationKind.Success, null, "Annotations loaded.");
    }

    public void MarkSaved(long revision)
    {
        // If Revision is already 6 when a save of revision 5 completes, the call is ignored and
        // IsDirty stays true.
        if (revision == Revision) SavedRevision = revision;
    }

    private bool TryValidate(UserAnnotationDraft draft, out UserAnnotationDraft normalized, out string error)
    {
        // The text is trimmed and null becomes empty, so whitespace-only text fails the
        // required-text check below.
        normalized = draft with { Text = draft.Text?.Trim() ?? string.Empty };
        // With a 60-second recording, onset 60 with duration 0 passes, but onset 59 with duration
        // 2 fails because it ends at 61.
        if (!double.IsFinite(normalized.OnsetSeconds) || normalized.OnsetSeconds < 0 || normalized.OnsetSeconds > _recordingDurationSeconds)
        { error = "Onset must be inside the recording."; return false; }
        if (!double.IsFinite(normalized.DurationSeconds) || normalized.DurationSeconds < 0 || normalized.OnsetSeconds + normalized.DurationSeconds > _recordingDurationSeconds)
        { error = "Duration must be non-negative and end inside the recording."; return false; }
        if (string.IsNullOrWhiteSpace(normalized.Text)) { error = "Annotation text is required."; return false; }
        // The 4096-character limit applies to the text after trimming.
        if (normalized.Text.Length > 4096) { error = "Annotation text cannot exceed 4096 characters."; return false; }
        error = string.Empty;
        return true;
    }

    private static UserAnnotationMutationResult Success(UserAnnotation annotation, string message) => new(UserAnnotationMutationKind.Success, annotation, message);
    private static UserAnnotationMutationResult Invalid(string message) => new(UserAnnotationMutationKind.Invalid, null, message);
}
