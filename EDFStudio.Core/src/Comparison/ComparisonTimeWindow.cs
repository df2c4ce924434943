namespace EDFStudio.Core.Comparison;

/// <summary>
/// The time range a comparison shows, in seconds. Equal ranges compare equal, so setting the
/// current window again is no change.
/// </summary>
public readonly record struct ComparisonTimeWindow(double StartSeconds, double EndSeconds);
