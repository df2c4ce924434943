namespace EDFStudio.Core.Comparison;

/// <summary>
/// Refers to one source of a comparison. Each <see cref="Create"/> call gives a distinct reference
/// owned by the session that created it.
/// </summary>
public readonly record struct ComparisonSourceReference(ComparisonSessionId Owner, Guid Value)
{
    public static ComparisonSourceReference Create(ComparisonSessionId owner) => new(owner, Guid.NewGuid());

    public override string ToString() => $"comparison-source:{Value:N}";
}
