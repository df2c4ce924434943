namespace EDFStudio.Core.Comparison;

/// <summary>Immutable authority captured when a comparison operation begins.</summary>
public sealed class ComparisonOperationContext
{
    /// <summary>Initializes an operation context.</summary>
    internal ComparisonOperationContext(
        ComparisonSessionId sessionId,
        Guid operationId,
        ComparisonGeneration generation,
        CancellationToken cancellationToken)
    {
        // All four values are fixed at construction, so a running operation keeps the session,
        // generation and token it began with.
        SessionId = sessionId;
        OperationId = operationId;
        Generation = generation;
        // The token is captured by value; cancelling its source later is still observed through
        // this copy.
        CancellationToken = cancellationToken;
    }

    /// <summary>Gets the owning comparison session.</summary>
    public ComparisonSessionId SessionId { get; }

    /// <summary>Gets the unique operation identifier.</summary>
    public Guid OperationId { get; }

    /// <summary>Gets the normalization generation.</summary>
    public ComparisonGeneration Generation { get; }

    /// <summary>Gets the cancellation token observed by the operation.</summary>
    public CancellationToken CancellationToken { get; }

    /// <inheritdoc />
    public override string ToString() =>
        $"comparison-operation:{OperationId:N}/generation:{Generation}";
}
