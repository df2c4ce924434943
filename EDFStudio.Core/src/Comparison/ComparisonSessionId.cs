/*
 * Wraps a Guid as a comparison session identity, compared by value as a record struct.
 */
namespace EDFStudio.Core.Comparison;

/// <summary>Identifies one comparison session.</summary>
public readonly record struct ComparisonSessionId(Guid Value)
{
    public static ComparisonSessionId Create() => new(Guid.NewGuid());

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens.
    /// </summary>
    public override string ToString() => Value.ToString("N");
}
