namespace EDFStudio.Core.Annotations;

/// <summary>The outcome of a user annotation change.</summary>
public enum UserAnnotationMutationKind
{
    /// <summary>
    /// Success is the zero value, so a default instance reads as Success.
    /// </summary>
    Success,
    NotFound,
    Stale,
    Invalid,
}
