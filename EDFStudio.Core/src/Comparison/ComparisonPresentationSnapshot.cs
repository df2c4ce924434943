namespace EDFStudio.Core.Comparison;

/// <summary>Immutable grid order and monotonic presentation revision.</summary>
public sealed class ComparisonPresentationSnapshot
{
    /// <summary>Initializes a presentation snapshot.</summary>
    internal ComparisonPresentationSnapshot(
        long revision,
        IReadOnlyList<ComparisonSourceReference> sourceOrder)
    {
        // Revision and order are stored as given; neither monotonicity nor the contents of the
        // list are checked here.
        Revision = revision;
        // Keeps the caller's list reference, so immutability holds only if the caller never
        // mutates that list afterwards.
        SourceOrder = sourceOrder;
    }

    /// <summary>Gets the generation-local presentation revision.</summary>
    public long Revision { get; }

    /// <summary>Gets the stable row, column, and numeric-mapping order.</summary>
    public IReadOnlyList<ComparisonSourceReference> SourceOrder { get; }
}
