namespace EDFStudio.Core.Edf;

/// <summary>
/// Copyable memory-accounting state of a decoded-data store.
/// </summary>
/// <param name="RetainedBytes">Bytes retained by resident cache entries.</param>
/// <param name="WorkingBytes">Bytes held by queued or active decodes.</param>
/// <param name="PeakAccountedBytes">Peak resident plus working bytes.</param>
/// <param name="PressureRejections">Futures rejected because the memory budget
/// or worker queue reached its limit.</param>
/// <param name="SpeculativeRejections">Low-priority futures rejected before
/// being queued to avoid evicting current or hard predictive work.</param>
/// <param name="CacheBypasses">Queued requests that reached a worker after a
/// current generation had ended; their results were not retained.</param>
public sealed record DecodedDataMemorySnapshot(
    long RetainedBytes,
    long WorkingBytes,
    long PeakAccountedBytes,
    long PressureRejections,
    long SpeculativeRejections,
    long CacheBypasses);
