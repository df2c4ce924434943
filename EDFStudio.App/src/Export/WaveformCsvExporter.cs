/*
 * Writes one CSV row per source sample for each channel in the given list, in list order, reading
 * physical values through the shared reader access in chunks. WriteAsync first sums the expected
 * sample count for progress, then hands WriteRowsAsync to ExecuteAsync, which supplies the reader
 * and token. Rows go through a CsvExportWriter that is flushed at the end and disposed on exit.
 */
using System.IO;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Signals;
using EDFStudio.Core.Workspace;
using EDFStudio.Core.Timing;

namespace EDFStudio.App.Export;

/// <summary>
/// Version-one waveform CSV (<c>waveform-csv</c>): source samples from the active
/// window over presentation-visible physical channels, in subtree render order.
/// </summary>
public sealed class WaveformCsvExporter : IExporter
{
    /// <summary>
    /// Public so callers can match the column order; WriteRowsAsync splits it into the first row,
    /// and each data row lists its seven fields in this order.
    /// </summary>
    public const string Header = "channel_index,channel_label,unit,sample_index,time_seconds,value,value_kind";

    /// <summary>
    /// Upper bound on samples requested per read, so a long channel is read in pieces rather than
    /// in one call.
    /// </summary>
    private const int ChunkSamples = 65536;
    private const string SourceKind = "source";

    private readonly RecordingDocumentId _documentId;
    private readonly string _filePath;
    private readonly IReadOnlyList<VisibleChannelWindow> _channels;
    private readonly IEdfReaderAccess _readerAccess;

    public WaveformCsvExporter(
        RecordingDocumentId documentId,
        string filePath,
        IReadOnlyList<VisibleChannelWindow> channels,
        IEdfReaderAccess readerAccess)
    {
        _documentId = documentId ?? throw new ArgumentNullException(nameof(documentId));
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        _filePath = filePath;
        _channels = channels ?? throw new ArgumentNullException(nameof(channels));
        _readerAccess = readerAccess ?? throw new ArgumentNullException(nameof(readerAccess));
    }

    public ExportKind Kind => new("waveform-csv");

    public Task<long> WriteAsync(
        Stream output,
        IProgress<ExportProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(output);

        var total = 0L;
        foreach (var channel in _channels)
        {
            // Expected row count for progress; for example, channels with 1000 and 500 samples
            // give 1500.
            total += channel.SampleRange.Count;
        }

        // The writing runs inside ExecuteAsync with the reader and token it provides, so the
        // reader is used only within that callback.
        return _readerAccess.ExecuteAsync(_documentId, _filePath, (reader, token) =>
            WriteRowsAsync(reader, output, total, progress, token), cancellationToken);
    }

    private async Task<long> WriteRowsAsync(
        IEdfReader reader,
        Stream output,
        long total,
        IProgress<ExportProgress> progress,
        CancellationToken cancellationToken)
    {
        await using var csv = new CsvExportWriter(output);
        await csv.WriteRowAsync(cancellationToken, Header.Split(','));

        long written = 0;
        foreach (var channel in _channels)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var index = ExportFormatting.Integer(channel.ChannelIndex);
            var label = channel.Label;
            var unit = channel.PhysicalDimension;
            var rate = channel.SampleRate;
            var range = channel.SampleRange;

            var next = range.StartSample;
            while (next < range.EndSample)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Example: a range of 0 to 150000 is read in chunks ending at 65536, 131072 and
                // 150000.
                var chunkEnd = Math.Min(next + ChunkSamples, range.EndSample);
                var window = new SignalWindow
                {
                    StartTimeSeconds = SignalWindow.SampleIndexToTime(next, rate),
                    EndTimeSeconds = SignalWindow.SampleIndexToTime(chunkEnd, rate),
                };

                // The chunk is requested as a time window converted from sample indices, so the
                // samples returned need not start exactly at next.
                var physical = await reader.ReadPhysicalSamples(channel.ChannelIndex, window, cancellationToken)
                    .ConfigureAwait(false);
                // An empty read ends this channel early and moves on to the next one, rather than
                // requesting the same chunk again.
                if (physical.Length == 0)
                {
                    break;
                }

                // baseIndex is the sample index of physical[0] as the window maps back at this
                // rate; the two checks below drop samples outside the channel's range.
                var (baseIndex, _) = window.GetSampleRange(rate);
                for (var i = 0; i < physical.Length; i++)
                {
                    var sampleIndex = baseIndex + i;
                    if (sampleIndex < range.StartSample)
                    {
                        continue;
                    }

                    if (sampleIndex >= range.EndSample)
                    {
                        break;
                    }

                    // time_seconds is sampleIndex divided by rate, for example index 512 at 256 Hz
                    // gives 2; values use round-trip formatting so they parse back to the same
                    // double.
                    await csv.WriteRowAsync(
                        cancellationToken,
                        [
                            index,
                            label,
                            unit,
                            ExportFormatting.Integer(sampleIndex),
                            ExportFormatting.RoundTrip(sampleIndex / rate),
                            ExportFormatting.RoundTrip(physical[i]),
                            SourceKind,
                        ]);
                    written++;
                }

                next = chunkEnd;
                // Progress is reported once per chunk and skipped when no samples are expected,
                // which avoids a determinate report over a total of zero.
                if (total > 0)
                {
                    progress.Report(ExportProgress.Determinate(written, total));
                }
            }
        }

        // The returned count covers data rows only, not the header.
        await csv.FlushAsync(cancellationToken);
        return written;
    }
}
