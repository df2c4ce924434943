using EDFStudio.App.ViewModels;
using EDFStudio.Core.Edf;
using EDFStudio.Rendering;

namespace EDFStudio.App.Export;

/// <summary>
/// The report's metadata tables. Built through <see cref="MetadataProjection"/>, the projection the
/// metadata CSV uses, so the two never differ.
/// </summary>
public sealed record ReportMetadataModel(
    bool IncludesSensitiveIdentification,
    IReadOnlyList<MetadataField> Recording,
    IReadOnlyList<ReportChannelMetadata> Channels)
{
    public static ReportMetadataModel From(
        RecordingMetadata recording,
        IReadOnlyList<ChannelMetadata> channels,
        bool includeSensitiveIdentification)
    {
        ArgumentNullException.ThrowIfNull(channels);
        return new(
            includeSensitiveIdentification,
            MetadataProjection.Recording(recording, includeSensitiveIdentification),
            channels.Select(channel => new ReportChannelMetadata(channel.Index, MetadataProjection.Channel(channel))).ToArray());
    }
}

/// <summary>One channel's row of the report's channel table.</summary>
public sealed record ReportChannelMetadata(int Index, IReadOnlyList<MetadataField> Fields);

/// <summary>The captured viewport the report renders as its waveform image, and the image size.</summary>
public sealed record ReportWaveformModel(WaveformViewportSnapshot Snapshot, int Width, int Height);

/// <summary>The annotation rows of the report, the same rows the annotation CSV export writes.</summary>
public sealed record ReportAnnotationsModel(IReadOnlyList<AnnotationExportRow> Rows);

/// <summary>The measurement rows of the report, the same rows the measurement CSV export writes.</summary>
public sealed record ReportMeasurementsModel(IReadOnlyList<MeasurementCsvRow> Rows);
