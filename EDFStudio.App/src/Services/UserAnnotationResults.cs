using EDFStudio.Core.Annotations;

namespace EDFStudio.App.Services;

/// <summary>
/// The outcome of loading a sidecar. The revision token is set whenever the file's bytes were read,
/// so a later save can replace even a sidecar that did not load.
/// </summary>
public sealed record UserAnnotationLoadResult(
    UserAnnotationLoadKind Kind,
    IReadOnlyList<UserAnnotation> Annotations,
    string? RevisionToken,
    string Message);

/// <summary>
/// The outcome of saving a sidecar: the new token when saved, the token on disk on a conflict.
/// </summary>
public sealed record UserAnnotationSaveResult(UserAnnotationSaveKind Kind, string? RevisionToken, string Message);
