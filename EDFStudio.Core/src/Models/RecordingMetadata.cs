/*
 * Read-only summary of a recording's header values, file size and signal count, with an optional
 * file path and sample total; total duration is derived from the record count and per-record
 * duration.
 */
namespace EDFStudio.Core.Edf;

public class RecordingMetadata
{
    public required string FileType { get; init; }
    public required string Version { get; init; }
    public required string PatientId { get; init; }
    public required string RecordingId { get; init; }
    public required string StartDate { get; init; }
    public required string StartTime { get; init; }
    public required int RecordCount { get; init; }
    public required double RecordDurationSeconds { get; init; }
    public required long FileSizeBytes { get; init; }

    /// <summary>
    /// The int count is promoted to double before multiplying, e.g. 3600 records of 1.0 s give
    /// 3600.0 s.
    /// </summary>
    public double TotalDurationSeconds => RecordCount * RecordDurationSeconds;

    public required int SignalCount { get; init; }

    /// <summary>Path of the recording's file, when known.</summary>
    public string? FilePath { get; init; }

    /// <summary>Number of samples the recording holds, when known.</summary>
    public long TotalSamples { get; init; }
}
