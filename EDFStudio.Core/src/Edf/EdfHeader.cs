/*
 * Immutable data holder for header fields of an EDF recording: text identity fields, header size,
 * record count and duration, plus per-signal headers, where Signals defaults to an empty list.
 */
namespace EDFStudio.Core.Edf;

public sealed class EdfHeader
{
    public required string Version { get; init; }

    public required string PatientId { get; init; }

    public required string RecordingId { get; init; }

    public required string StartDate { get; init; }

    public required string StartTime { get; init; }

    public int HeaderBytes { get; init; }

    public int RecordCount { get; init; }

    public double RecordDurationSeconds { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a header built without signals yields an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<EdfSignalHeader> Signals { get; init; } = Array.Empty<EdfSignalHeader>();
}
