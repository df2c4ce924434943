/*
 * Defines cache options that wrap a memory-budget options object together with an entry count.
 * Also defines the lease that hands decoded samples to a caller along with the budget reservation
 * backing them; disposing the lease returns those bytes.
 */
using System.Numerics;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Edf;

public sealed class DecodedWindowCacheOptions
{
    public DecodedWindowCacheOptions(
        int maxEntries = 256,
        long maxBytes = DecodedDataMemoryBudgetOptions.DefaultGlobalBytes,
        long? maxBytesPerDocument = null,
        long? maxSingleRequestBytes = null,
        long? foregroundReserveBytes = null,
        long? largeAllocationThresholdBytes = null,
        int maxConcurrentLargeAllocations = 2)
    {
        // Only the entry count is validated here; the byte limits pass straight into the budget
        // options.
        if (maxEntries <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxEntries));
        MaxEntries = maxEntries;
        Memory = new DecodedDataMemoryBudgetOptions(
            maxBytes, maxBytesPerDocument, maxSingleRequestBytes,
            foregroundReserveBytes, largeAllocationThresholdBytes,
            maxConcurrentLargeAllocations);
    }

    public int MaxEntries { get; }
    public long MaxBytes => Memory.GlobalBytes;
    public long MaxBytesPerDocument => Memory.PerDocumentBytes;
    public long MaxSingleRequestBytes => Memory.MaxSingleRequestBytes;
    public long ForegroundReserveBytes => Memory.ForegroundReserveBytes;
    public DecodedDataMemoryBudgetOptions Memory { get; }
}

public sealed class DecodedWindowLease : IDisposable
{
    private DecodedDataMemoryReservation? _reservation;

    internal DecodedWindowLease(
        double[] samples,
        DecodedDataMemoryReservation reservation)
    {
        Samples = samples;
        _reservation = reservation;
    }

    public double[] Samples { get; }

    /// <summary>
    /// Exchange swaps in null so only the first Dispose reaches the reservation, and later or
    /// concurrent calls do nothing.
    /// </summary>
    public void Dispose() =>
        Interlocked.Exchange(ref _reservation, null)?.Dispose();
}
