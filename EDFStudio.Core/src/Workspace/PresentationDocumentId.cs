namespace EDFStudio.Core.Workspace;

/// <summary>
/// Identifies the document namespace that every <see cref="PresentationItemId"/> of one
/// <see cref="ChannelPresentationState"/> belongs to, so ids from another document are told apart.
/// </summary>
public readonly record struct PresentationDocumentId(Guid Value)
{
    /// <summary>Creates a new, unique document namespace.</summary>
    public static PresentationDocumentId Create() => new(Guid.NewGuid());

    public override string ToString() => Value.ToString("N");
}
