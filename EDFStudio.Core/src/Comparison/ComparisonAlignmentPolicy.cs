namespace EDFStudio.Core.Comparison;

/// <summary>How the timelines of compared recordings are aligned.</summary>
public enum ComparisonAlignmentPolicy
{
    /// <summary>
    /// RecordingRelative is the zero value, so an unset policy reads as this member.
    /// </summary>
    RecordingRelative,
    StoredStartTime,
    ManualOffset,
}
