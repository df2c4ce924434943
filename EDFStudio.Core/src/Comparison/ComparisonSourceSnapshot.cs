using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Comparison;

/// <summary>Immutable source display and manual-offset snapshot.</summary>
public sealed class ComparisonSourceSnapshot
{
    /// <summary>Initializes a source snapshot.</summary>
    internal ComparisonSourceSnapshot(
        ComparisonSourceReference reference,
        RecordingDocumentId documentId,
        string displayName,
        ComparisonSourceAvailability availability,
        double manualOffsetSeconds)
    {
        // Fields are assigned once and exposed get-only, so the snapshot cannot change after
        // construction; the constructor checks none of the arguments.
        Reference = reference;
        DocumentId = documentId;
        DisplayName = displayName;
        Availability = availability;
        // Stored as given; this constructor does not enforce the finiteness the property summary
        // describes.
        ManualOffsetSeconds = manualOffsetSeconds;
    }

    /// <summary>Gets the source reference.</summary>
    public ComparisonSourceReference Reference { get; }

    /// <summary>Gets the workspace document identity.</summary>
    public RecordingDocumentId DocumentId { get; }

    /// <summary>Gets the display name frozen for this generation.</summary>
    public string DisplayName { get; }

    /// <summary>Gets UI-only source availability.</summary>
    public ComparisonSourceAvailability Availability { get; }

    /// <summary>Gets the finite manual offset in seconds.</summary>
    public double ManualOffsetSeconds { get; }

    /// <inheritdoc />
    public override string ToString() => $"{Reference}/{Availability}";
}
