namespace EDFStudio.App.Workbench;

// Outcome of reading a layout envelope. Ok means the envelope parsed and its version is supported;
// Missing means no envelope exists yet (the first-run state); Corrupt means the envelope was not a
// well-formed envelope; UnsupportedVersion means a well-formed envelope carried a version this build
// does not read.
public enum LayoutEnvelopeStatus
{
    /// <summary>
    /// Only Ok lets the envelope be applied; the other three mean the default layout stays.
    /// </summary>
    Ok,
    Missing,
    Corrupt,
    UnsupportedVersion,
}

// How the workbench's most recent restore ended. RestoredSaved is the only outcome that means a saved
// layout was applied; the four others each explain why the workbench is still on its default layout.
public enum LayoutRestoreOutcome
{
    /// <summary>
    /// Any outcome other than RestoredSaved leaves the default layout in place.
    /// </summary>
    RestoredSaved,
    DefaultNoSavedLayout,
    DefaultAfterUnsupportedVersion,
    DefaultAfterCorrupt,
    DefaultAfterApplyFailed,
}

// The layout persistence port. Reads, writes and deletes the workbench layout envelope.
public interface ILayoutStore
{
    // Returns the saved layout envelope, or null when none is saved yet.
    string? Read();

    // Saves the layout envelope.
    void Write(string envelope);

    // Removes the saved layout envelope.
    void Delete();
}
