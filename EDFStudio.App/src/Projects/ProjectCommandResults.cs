/*
 * Declares the outcome kinds for project commands: saving, the close prompt and its result,
 * reading and opening project files, resolving the referenced recording, and relinking. Read kinds
 * end in UnsupportedFormat, while open kinds end in Failed.
 */
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Projects;

public enum ProjectSaveKind
{
    Saved,
    Cancelled,
    Conflict,
    UnsupportedExistingProject,
    Failed
}

public enum ProjectCloseChoice
{
    Save,
    DontSave,
    Cancel
}

public enum ProjectCloseOutcome
{
    Close,
    KeepOpen
}

public enum ProjectReadKind
{
    Loaded,
    Migrated,
    Invalid,
    UnsupportedNewerVersion,
    UnsupportedFormat
}

public enum ProjectOpenFileKind
{
    Opened,
    Migrated,
    Invalid,
    UnsupportedNewerVersion,
    Failed
}

public enum RecordingReferenceResolutionKind
{
    Match,
    Missing,
    Mismatch,
    Inaccessible,
    InvalidReference
}

public enum ProjectRelinkMatchKind
{
    Matched,
    NotMatched,
    Ambiguous
}
