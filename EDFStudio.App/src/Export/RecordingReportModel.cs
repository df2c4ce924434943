/*
 * Immutable data holder for a recording report: the constructor normalizes or checks its inputs
 * once and exposes them through get-only properties, with the four section models passed through
 * unchanged.
 */
namespace EDFStudio.App.Export;

public sealed class RecordingReportModel
{
    public RecordingReportModel(
        string title,
        string fileName,
        DateTimeOffset generatedAt,
        double? visibleStartSeconds,
        double? visibleEndSeconds,
        RecordingReportOptions options,
        ReportMetadataModel metadata,
        ReportWaveformModel waveform,
        ReportAnnotationsModel annotations,
        ReportMeasurementsModel measurements)
    {
        // A null title or file name becomes an empty string, so readers of these two properties
        // never see null.
        Title = title ?? string.Empty;
        FileName = fileName ?? string.Empty;
        GeneratedAt = generatedAt;
        VisibleStartSeconds = visibleStartSeconds;
        VisibleEndSeconds = visibleEndSeconds;
        // Options is the only argument that rejects null; metadata, waveform, annotations and
        // measurements are stored without a check.
        Options = options ?? throw new ArgumentNullException(nameof(options));
        Metadata = metadata;
        Waveform = waveform;
        Annotations = annotations;
        Measurements = measurements;
    }

    public string Title { get; }

    public string FileName { get; }

    public DateTimeOffset GeneratedAt { get; }

    public double? VisibleStartSeconds { get; }

    public double? VisibleEndSeconds { get; }

    public RecordingReportOptions Options { get; }

    public ReportMetadataModel Metadata { get; }

    public ReportWaveformModel Waveform { get; }

    public ReportAnnotationsModel Annotations { get; }

    public ReportMeasurementsModel Measurements { get; }
}
