using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Workbench;

/// <summary>
/// What a workbench item is.
/// </summary>
public enum WorkbenchItemKind
{
    Document,
    ToolPane,
}

/// <summary>
/// Identifies a workbench item (a recording document or a tool pane) across open, activate, close
/// and show calls. <see cref="Value"/> is its serialized form: the dock keeps it as the content id
/// of the item's layout element, and <see cref="FromSerialized"/> reads it back, so ids survive a
/// saved layout.
/// </summary>
public readonly struct WorkbenchItemId : IEquatable<WorkbenchItemId>
{
    private const string DocumentPrefix = "document:";
    private const string ToolPanePrefix = "tool:";
    private readonly string? _value;

    private WorkbenchItemId(string value) => _value = value;

    /// <summary>The serialized form, e.g. <c>document:…</c> or <c>tool:channels</c>.</summary>
    public string Value => _value ?? string.Empty;

    /// <summary>Documents carry the document prefix; any other id names a tool pane.</summary>
    public WorkbenchItemKind Kind
        => Value.StartsWith(DocumentPrefix, StringComparison.Ordinal) ? WorkbenchItemKind.Document : WorkbenchItemKind.ToolPane;

    public bool IsDocument => Kind == WorkbenchItemKind.Document;

    /// <summary>The id of the document that shows the open recording <paramref name="recordingId"/>.</summary>
    public static WorkbenchItemId ForDocument(RecordingDocumentId recordingId)
    {
        ArgumentNullException.ThrowIfNull(recordingId);
        return new WorkbenchItemId(DocumentPrefix + recordingId.Value);
    }

    internal static WorkbenchItemId ForToolPane(string name) => new(ToolPanePrefix + name);

    /// <summary>Reads back an id from its <see cref="Value"/>.</summary>
    public static WorkbenchItemId FromSerialized(string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(value);
        return new WorkbenchItemId(value);
    }

    public bool Equals(WorkbenchItemId other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is WorkbenchItemId other && Equals(other);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public static bool operator ==(WorkbenchItemId left, WorkbenchItemId right) => left.Equals(right);

    public static bool operator !=(WorkbenchItemId left, WorkbenchItemId right) => !left.Equals(right);

    public override string ToString() => Value;
}
