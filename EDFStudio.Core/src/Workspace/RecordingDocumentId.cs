namespace EDFStudio.Core.Workspace;

/// <summary>
/// Identifies one open recording document. Two ids are equal when their values are equal.
/// </summary>
public sealed record RecordingDocumentId
{
    private RecordingDocumentId(string value) => Value = value;

    public string Value { get; }

    /// <summary>Creates a new, unique document id.</summary>
    public static RecordingDocumentId Create() => new(Guid.NewGuid().ToString("N"));

    public override string ToString() => Value;
}
