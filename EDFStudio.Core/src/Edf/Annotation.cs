/*
 * Holds one annotation: start time, a duration that defaults to zero, and its text.
 */
namespace EDFStudio.Core.Edf;

public class Annotation
{
    public required double TimeSeconds { get; init; }
    public double DurationSeconds { get; init; } = 0;
    public required string Text { get; init; }
}
