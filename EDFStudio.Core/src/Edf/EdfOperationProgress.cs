/*
 * Immutable progress snapshot for an operation. With a positive total it clamps completed units
 * into range and reports a fraction. Otherwise it is indeterminate and its Fraction is zero.
 */
namespace EDFStudio.Core.Edf;

public readonly record struct EdfOperationProgress
{
    public EdfOperationProgress(
        EdfOperationKind operation,
        long completedUnits,
        long? totalUnits)
    {
        // Enum.IsDefined rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(typeof(EdfOperationKind), operation))
        {
            throw new ArgumentOutOfRangeException(nameof(operation));
        }

        Operation = operation;
        // A null, zero or negative total makes the progress indeterminate. For example, 150
        // completed of a total of 100 clamps to 100, giving a Fraction of 1.0.
        if (totalUnits is > 0)
        {
            TotalUnits = totalUnits;
            CompletedUnits = Math.Clamp(completedUnits, 0, totalUnits.Value);
            return;
        }

        TotalUnits = null;
        // Without a total only the lower bound applies, so -5 becomes 0.
        CompletedUnits = Math.Max(0, completedUnits);
    }

    public EdfOperationKind Operation { get; }

    public long CompletedUnits { get; }

    public long? TotalUnits { get; }

    public bool IsDeterminate => TotalUnits is > 0;

    public double Fraction => IsDeterminate
        ? CompletedUnits / (double)TotalUnits!.Value
        : 0;

    public static EdfOperationProgress Indeterminate(EdfOperationKind operation) =>
        new(operation, 0, null);

    public static EdfOperationProgress Determinate(
        EdfOperationKind operation,
        long completedUnits,
        long totalUnits) =>
        new(operation, completedUnits, totalUnits);
}
