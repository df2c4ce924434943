using EDFStudio.Core.Edf;

namespace EDFStudio.App.Export;

/// <summary>
/// The shared field projection for the Metadata CSV export and the HTML report's
/// metadata table. Both walk this one projection with one culture ruleset, so they
/// cannot drift apart.
/// </summary>
/// <remarks>
/// Field names and order match the 0.2.0 CSV byte-for-byte: everything downstream parses the
/// CSV keyed on these names, so renaming or reordering a field is a breaking change.
/// </remarks>
public static class MetadataProjection
{
    /// <summary>The placeholder written for a null or whitespace text field.</summary>
    public const string Blank = "(blank)";

    /// <summary>The four export-only identification fields.</summary>
    public static IReadOnlyList<string> SensitiveIdentificationFields { get; } =
        ["patient_id", "recording_id", "start_date", "start_time"];

    /// <summary>
    /// The recording block, in the 0.2.0 row order. The identification fields are included
    /// only when the user opts in.
    /// </summary>
    public static IReadOnlyList<MetadataField> Recording(RecordingMetadata recording, bool includeSensitiveIdentification)
    {
        ArgumentNullException.ThrowIfNull(recording);

        // The format fields come first and are written as read, without the blank placeholder.
        var fields = new List<MetadataField>
        {
            new("file_type", recording.FileType),
            new("version", recording.Version),
        };
        // The identification fields sit between the format fields and the counts, so opting in
        // shifts every later row down by four but keeps their order.
        if (includeSensitiveIdentification)
        {
            fields.Add(new("patient_id", Text(recording.PatientId)));
            fields.Add(new("recording_id", Text(recording.RecordingId)));
            fields.Add(new("start_date", Text(recording.StartDate)));
            fields.Add(new("start_time", Text(recording.StartTime)));
        }

        // Numbers use the shared invariant helpers so the CSV and the HTML table print the same
        // text regardless of the machine culture.
        fields.Add(new("record_count", ExportFormatting.Integer(recording.RecordCount)));
        fields.Add(new("record_duration_seconds", ExportFormatting.RoundTrip(recording.RecordDurationSeconds)));
        fields.Add(new("total_duration_seconds", ExportFormatting.RoundTrip(recording.TotalDurationSeconds)));
        fields.Add(new("file_size_bytes", ExportFormatting.Integer(recording.FileSizeBytes)));
        fields.Add(new("signal_count", ExportFormatting.Integer(recording.SignalCount)));
        return fields;
    }

    /// <summary>The per-channel block, in the 0.2.0 row order.</summary>
    public static IReadOnlyList<MetadataField> Channel(ChannelMetadata channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // Twelve fields per channel, always in this order; the exporter's row total depends on
        // this count.
        return
        [
            new("label", Text(channel.Label)),
            new("unit", Text(channel.PhysicalDimension)),
            new("transducer", Text(channel.TransducerType)),
            new("prefiltering", Text(channel.Prefiltering)),
            new("is_annotation", channel.IsAnnotation ? "true" : "false"),
            new("sample_rate_hz", ExportFormatting.RoundTrip(channel.SampleRate)),
            new("samples_per_record", ExportFormatting.Integer(channel.SamplesPerRecord)),
            new("total_samples", ExportFormatting.Integer(channel.TotalSamples)),
            new("physical_min", ExportFormatting.RoundTrip(channel.PhysicalMinimum)),
            new("physical_max", ExportFormatting.RoundTrip(channel.PhysicalMaximum)),
            new("digital_min", ExportFormatting.Integer(channel.DigitalMinimum)),
            new("digital_max", ExportFormatting.Integer(channel.DigitalMaximum)),
        ];
    }

    /// <summary>Maps null or whitespace text to the blank placeholder.</summary>
    public static string Text(string? value) =>
        string.IsNullOrWhiteSpace(value) ? Blank : value!;
}
