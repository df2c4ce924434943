/*
 * Validates and resolves the size limits for decoded sample data, filling each omitted limit from
 * limits already resolved, and defines the exception type for budget failures. The constructor
 * either yields a consistent set of limits or throws ArgumentOutOfRangeException naming the
 * offending parameter.
 */
namespace EDFStudio.Core.Edf;

// Limits for decoded sample data. Invariant: GlobalBytes, PerDocumentBytes, MaxSingleRequestBytes
// and LargeAllocationThresholdBytes are positive, MaxConcurrentLargeAllocations is positive,
// and ForegroundReserveBytes is non-negative and below GlobalBytes.
public sealed class DecodedDataMemoryBudgetOptions
{
    public const long DefaultGlobalBytes = 64L * 1024 * 1024;
    public const long DefaultPerDocumentBytes = 32L * 1024 * 1024;
    public const long DefaultSingleRequestBytes = 16L * 1024 * 1024;
    public const long DefaultForegroundReserveBytes = 8L * 1024 * 1024;
    public const long DefaultLargeAllocationThresholdBytes = 4L * 1024 * 1024;

    public DecodedDataMemoryBudgetOptions(
        long globalBytes = DefaultGlobalBytes,
        long? perDocumentBytes = null,
        long? maxSingleRequestBytes = null,
        long? foregroundReserveBytes = null,
        long? largeAllocationThresholdBytes = null,
        int maxConcurrentLargeAllocations = 2)
    {
        if (globalBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(globalBytes));
        }

        // Defaults are resolved in dependency order: each is capped by the limit resolved just
        // before it, so explicit earlier values shape later defaults. With globalBytes of 16 MiB
        // and nothing else given: per-document 16 MiB, single request 16 MiB, foreground reserve 2
        // MiB (16 / 8), large-allocation threshold 4 MiB.
        long resolvedPerDocument = perDocumentBytes ?? Math.Min(globalBytes, DefaultPerDocumentBytes);
        long resolvedSingleRequest = maxSingleRequestBytes ?? Math.Min(resolvedPerDocument, DefaultSingleRequestBytes);
        // The reserve default is an eighth of the global budget, so a global budget under 8 bytes
        // gives a reserve of 0, which still passes the check below.
        long resolvedForegroundReserve = foregroundReserveBytes ?? Math.Min(DefaultForegroundReserveBytes, globalBytes / 8);
        long resolvedThreshold = largeAllocationThresholdBytes ?? Math.Min(DefaultLargeAllocationThresholdBytes, resolvedSingleRequest);

        // Explicit values are checked against the same chain, so a per-document value above
        // globalBytes, or a single-request value above the per-document one, throws even though
        // each is positive.
        if (resolvedPerDocument <= 0 || resolvedPerDocument > globalBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(perDocumentBytes));
        }

        if (resolvedSingleRequest <= 0 || resolvedSingleRequest > resolvedPerDocument)
        {
            throw new ArgumentOutOfRangeException(nameof(maxSingleRequestBytes));
        }

        if (resolvedForegroundReserve < 0 || resolvedForegroundReserve >= globalBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(foregroundReserveBytes));
        }

        if (resolvedThreshold <= 0 || resolvedThreshold > resolvedSingleRequest)
        {
            throw new ArgumentOutOfRangeException(nameof(largeAllocationThresholdBytes));
        }

        if (maxConcurrentLargeAllocations <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxConcurrentLargeAllocations));
        }

        GlobalBytes = globalBytes;
        PerDocumentBytes = resolvedPerDocument;
        MaxSingleRequestBytes = resolvedSingleRequest;
        ForegroundReserveBytes = resolvedForegroundReserve;
        LargeAllocationThresholdBytes = resolvedThreshold;
        MaxConcurrentLargeAllocations = maxConcurrentLargeAllocations;
    }

    public long GlobalBytes { get; }
    public long PerDocumentBytes { get; }
    public long MaxSingleRequestBytes { get; }
    public long ForegroundReserveBytes { get; }
    public long LargeAllocationThresholdBytes { get; }
    public int MaxConcurrentLargeAllocations { get; }
}

// Typed decoded-data memory budget failure.
public sealed class DecodedDataBudgetExceededException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so handlers catching that type also catch budget
    /// failures.
    /// </summary>
    public DecodedDataBudgetExceededException(string message)
        : base(message)
    {
    }

    public DecodedDataBudgetExceededException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
