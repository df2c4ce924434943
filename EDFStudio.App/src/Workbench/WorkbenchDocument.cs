using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Workbench;

/// <summary>
/// A workbench document — an open recording rendered in the shell's central document host. Wraps
/// the <see cref="RecordingDocumentId"/> of the underlying open recording.
/// </summary>
public sealed class WorkbenchDocument : IEquatable<WorkbenchDocument>
{
    /// <summary>
    /// Creates a document for <paramref name="recordingId"/>. <paramref name="id"/> must be a
    /// document id (use <see cref="ForRecording(RecordingDocument)"/> to build one), and
    /// <paramref name="title"/> defaults to the recording id when blank.
    /// </summary>
    public WorkbenchDocument(WorkbenchItemId id, RecordingDocumentId recordingId, string title)
    {
        // Checked first because the title fallback reads recordingId.Value.
        ArgumentNullException.ThrowIfNull(recordingId);
        // Rejecting non-document ids here keeps Id always of document kind, so a hand-built id of
        // another kind fails with an ArgumentException instead of yielding a mis-kinded tab.
        if (!id.IsDocument)
        {
            throw new ArgumentException("A workbench document id must be a document id.", nameof(id));
        }

        Id = id;
        RecordingId = recordingId;
        // Whitespace-only titles count as blank too, so a title of "   " shows recordingId.Value
        // as the tab text.
        Title = string.IsNullOrWhiteSpace(title) ? recordingId.Value : title;
    }

    /// <summary>The workbench item id (always <see cref="WorkbenchItemKind.Document"/>).</summary>
    public WorkbenchItemId Id { get; }

    /// <summary>The id of the open recording this document wraps.</summary>
    public RecordingDocumentId RecordingId { get; }

    /// <summary>The tab title — the recording's display name by default.</summary>
    public string Title { get; }

    /// <summary>
    /// Wraps an already-open recording, keying the workbench item by the recording's id.
    /// </summary>
    public static WorkbenchDocument ForRecording(RecordingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Item id and recording id both come from document.Id, so two wraps of one recording
        // compare equal even when display names differ.
        return new WorkbenchDocument(WorkbenchItemId.ForDocument(document.Id), document.Id, document.DisplayName);
    }

    /// <summary>
    /// Wraps an open recording by id with an explicit <paramref name="title"/> (blank → id).
    /// </summary>
    public static WorkbenchDocument ForRecording(RecordingDocumentId recordingId, string title)
    {
        ArgumentNullException.ThrowIfNull(recordingId);
        // The title passes through unchanged; the constructor applies the blank-to-id fallback.
        return new WorkbenchDocument(WorkbenchItemId.ForDocument(recordingId), recordingId, title);
    }

    /// <summary>
    /// Structural equality on <see cref="Id"/> and <see cref="RecordingId"/> — title is display
    /// only, so a renamed document still identifies as the same item.
    /// </summary>
    public bool Equals(WorkbenchDocument? other) =>
        other is not null && Id == other.Id && RecordingId.Equals(other.RecordingId);

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as WorkbenchDocument);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Id, RecordingId);

    /// <inheritdoc />
    public override string ToString() => $"WorkbenchDocument({Id}, \"{Title}\")";
}
