using System.Globalization;

namespace EDFStudio.Core.Comparison;

/// <summary>A comparison session's generation; work begun under an older generation is stale.</summary>
public readonly record struct ComparisonGeneration(long Value)
{
    public ComparisonGeneration Next() => new(checked(Value + 1));

    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}
