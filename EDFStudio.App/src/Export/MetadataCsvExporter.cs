using EDFStudio.Core.Edf;

namespace EDFStudio.App.Export;

/// <summary>
/// Streaming Metadata CSV exporter.
/// The column schema matches 0.2.0 byte-for-byte, row order included, so a
/// downstream reader sees no change.
///
/// Recording rows come first, then one block per channel in file order. Values are written
/// with invariant-culture formatting: the recording fields are already text
/// from the tolerant header reader, and the channel numbers go through invariant round-trip
/// helpers.
/// </summary>
public sealed class MetadataCsvExporter : IExporter
{
    /// <summary>The CSV header row, byte-for-byte the 0.2.0 header.</summary>
    public const string Header = "section,index,field,value";

    /// <summary>The placeholder written for a null or whitespace text field.</summary>
    public const string Blank = "(blank)";

    private readonly RecordingMetadata _recording;
    private readonly IReadOnlyList<ChannelMetadata> _channels;
    private readonly bool _includeSensitiveIdentification;

    /// <summary>Initializes the exporter over an already-read summary (read OFF the UI thread).</summary>
    /// <param name="recording">The recording metadata block.</param>
    /// <param name="channels">The per-channel metadata, in file order.</param>
    /// <param name="includeSensitiveIdentification">Whether to include the four identification fields.</param>
    public MetadataCsvExporter(RecordingMetadata recording, IReadOnlyList<ChannelMetadata> channels, bool includeSensitiveIdentification)
    {
        _recording = recording ?? throw new ArgumentNullException(nameof(recording));
        _channels = channels ?? throw new ArgumentNullException(nameof(channels));
        _includeSensitiveIdentification = includeSensitiveIdentification;
    }

    /// <summary>Per-file-type label.</summary>
    public ExportKind Kind => new("metadata-csv");

    /// <summary>
    /// The four export-only identification fields: present only
    /// when the user opts in.
    /// </summary>
    public static IReadOnlyList<string> SensitiveIdentificationFields =>
        MetadataProjection.SensitiveIdentificationFields;

    /// <inheritdoc />
    public async Task<long> WriteAsync(Stream output, IProgress<ExportProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(progress);

        // The total is counted before any row is written so every progress report is determinate;
        // with the identification fields and two channels it is 11 + 12 + 12 = 35 rows.
        var recordingFields = MetadataProjection.Recording(_recording, _includeSensitiveIdentification);
        var totalRows = recordingFields.Count;
        foreach (var channel in _channels)
        {
            // Each channel block is projected twice, once here for the count and again when
            // written, so the projection must return the same number of fields both times.
            totalRows += MetadataProjection.Channel(channel).Count;
        }

        await using var csv = new CsvExportWriter(output);
        // The header row is not counted in the total or in the returned row count.
        await csv.WriteRowAsync(cancellationToken, Header.Split(','));
        long written = 0;
        foreach (var field in recordingFields)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Recording rows leave the index column empty; only channel rows carry an index.
            await csv.WriteRowAsync(cancellationToken, "recording", string.Empty, field.Field, field.Value);
            progress.Report(ExportProgress.Determinate(++written, totalRows));
        }

        // With no channels only the recording block is written, and the total still matches the
        // rows reported.
        foreach (var channel in _channels)
        {
            // Cancellation is checked once per channel rather than per field, so a channel's block
            // is either started and finished or never begun, apart from a failing write.
            cancellationToken.ThrowIfCancellationRequested();
            // The index is formatted once per channel and repeated on each of that channel's rows.
            var index = ExportFormatting.Integer(channel.Index);
            foreach (var field in MetadataProjection.Channel(channel))
            {
                await csv.WriteRowAsync(cancellationToken, "channel", index, field.Field, field.Value);
                progress.Report(ExportProgress.Determinate(++written, totalRows));
            }
        }

        // The writer is flushed explicitly before returning so the row count is only reported
        // after the buffered rows reach the stream.
        await csv.FlushAsync(cancellationToken);
        return written;
    }
}
