namespace EDFStudio.Core.Annotations;

/// <summary>
/// Explicit, auditable result of an annotation mutation. It conveys the requested
/// edit's fate but is not itself an undoable domain change.
/// </summary>
public sealed record UserAnnotationMutationResult(
    UserAnnotationMutationKind Kind,
    UserAnnotation? Annotation,
    string Message)
{
    /// <summary>
    /// True only for the Success kind; any other kind reads as failure, even when an annotation is
    /// attached.
    /// </summary>
    public bool Success => Kind == UserAnnotationMutationKind.Success;
}
