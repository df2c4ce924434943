namespace EDFStudio.Core.Comparison;

/// <summary>Whether a comparison is still open.</summary>
public enum ComparisonLifecycleState
{
    /// <summary>
    /// Active is the zero value, so a default state reads as open.
    /// </summary>
    Active,
    Closed,
}
