namespace EDFStudio.Core.Workspace;

/// <summary>
/// Identifies one presentation item (a channel instance or a group) inside one presentation
/// document. <see cref="Value"/> comes from the document's counter, which starts at 1 and is never
/// reused, so the pair is unique; equality compares both parts.
/// </summary>
public readonly record struct PresentationItemId(PresentationDocumentId DocumentId, long Value)
{
    public override string ToString() => $"{DocumentId}/{Value}";
}
