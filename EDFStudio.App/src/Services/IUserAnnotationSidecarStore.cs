/*
 * Declares storage of user annotations in a sidecar file tied to a recording. A default sidecar
 * path is derived from the recording path, and each save is checked against an expected revision
 * token, with Conflict reported as its own kind.
 */
using EDFStudio.Core.Annotations;

namespace EDFStudio.App.Services;

/// <summary>Loads and saves user annotations kept beside a recording.</summary>
public interface IUserAnnotationSidecarStore
{
    string DefaultPath(string recordingPath);

    UserAnnotationLoadResult Load(string recordingPath, string sidecarPath);

    UserAnnotationSaveResult Save(
        string recordingPath,
        string sidecarPath,
        IReadOnlyList<UserAnnotation> annotations,
        string expectedRevisionToken);
}

public enum UserAnnotationLoadKind
{
    Missing,
    Loaded,
    Invalid,
    Mismatch,
    Unsupported,
    Failed
}

public enum UserAnnotationSaveKind
{
    Saved,
    Conflict,
    Failed
}
