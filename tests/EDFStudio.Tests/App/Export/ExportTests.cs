/*
 * Runs each exporter through the per-document coordinator into an AtomicFileExportDestination,
 * then reads the written file back from disk. The waveform CSV tests parse rows that end in a
 * value and a source column. The metadata, measurement CSV and HTML report tests compare exact
 * text, and the PNG test decodes the image header. The last tests cover the coordinator's
 * overwrite refusal and check that failed or cancelled runs leave only the source recording in the
 * folder.
 */
using System.Globalization;
using EDFStudio.App.Export;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;
using EDFStudio.Tests.Rendering;
using SkiaSharp;
using Xunit;

namespace EDFStudio.Tests.App.Export;

/// <summary>
/// Each export runs the way the workbench runs it: the exporter through the document's export
/// coordinator into an atomic file destination.
/// </summary>
public sealed class ExportTests : IDisposable
{
    private readonly RecordingFiles _files = new();
    /// <summary>
    /// Hands out one coordinator per document id through For; it is disposed before the recording
    /// files.
    /// </summary>
    private readonly DocumentExportCoordinators _coordinators = new();

    public void Dispose()
    {
        _coordinators.Dispose();
        _files.Dispose();
    }

    [Fact]
    public async Task VisibleWaveformCsv_WritesEveryVisibleSignalSampleOfTheWindow()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));

        Assert.True(WaveformExportSelection.TryBuild(document, out var request, out var composites));
        var result = await Run(document, new WaveformCsvExporter(document.Id, document.FilePath, request!.Channels, _files.Sessions), "visible.csv");

        // 3 s at 10 Hz on both signals; the annotation channel is not exported.
        Assert.True(result.Success);
        // 60 rows = 3 s × 10 samples per second × 2 signals, and the composites count from
        // TryBuild is 0.
        Assert.Equal((60L, 0), (result.Written, composites));
        var lines = ReadLines("visible.csv");
        Assert.Equal(WaveformCsvExporter.Header, lines[0]);
        // The header plus one row per sample gives 1 + 60 lines.
        Assert.Equal(61, lines.Length);
        AssertRow(lines[1], "0,EEG Fp1,uV,0,0,", 0);
        AssertRow(lines[12], "0,EEG Fp1,uV,11,1.1,", 16.5);
        AssertRow(lines[31], "1,EEG Fp2,uV,0,0,", 0);
    }

    [Fact]
    public async Task SelectedRegionCsv_WritesOnlyTheRegionSamples()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));

        // The window from 1 s to 2 s holds 10 samples per signal, 20 in all, starting at sample
        // index 10.
        Assert.True(WaveformExportSelection.TryBuild(document, ActiveTimeWindow.Create(1, 2), out var request, out _));
        var result = await Run(document, new WaveformCsvExporter(document.Id, document.FilePath, request!.Channels, _files.Sessions), "region.csv");

        Assert.Equal(20L, result.Written);
        var lines = ReadLines("region.csv");
        AssertRow(lines[1], "0,EEG Fp1,uV,10,1,", 15);
        AssertRow(lines[10], "0,EEG Fp1,uV,19,1.9,", 28.5);
        AssertRow(lines[11], "1,EEG Fp2,uV,10,1,", -15);
    }

    [Fact]
    public async Task MetadataCsv_WritesRecordingRowsThenTwelveRowsPerChannel()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));

        var result = await Run(document, new MetadataCsvExporter(document.Recording, document.Channels, includeSensitiveIdentification: false), "metadata.csv");

        var lines = ReadLines("metadata.csv");
        // 7 recording rows plus 12 rows for each of the 3 signals, the annotation signal included;
        // the header line is not counted.
        Assert.Equal(7 + 3 * 12, result.Written);
        Assert.Equal(
            ["section,index,field,value", "recording,,file_type,EDF+", "recording,,version,0", "recording,,record_count,3"],
            lines[..4]);
        Assert.Contains("recording,,signal_count,3", lines);
        Assert.Equal(["channel,0,label,EEG Fp1", "channel,0,unit,uV", "channel,0,transducer,(blank)"], lines[8..11]);
        Assert.Contains("channel,2,is_annotation,true", lines);
        Assert.DoesNotContain(lines, line => line.Contains("patient_id"));
    }

    [Fact]
    public async Task MetadataCsv_IdentificationFieldsOnlyWhenOptedIn()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));

        await Run(document, new MetadataCsvExporter(document.Recording, document.Channels, includeSensitiveIdentification: true), "metadata.csv");

        // Skips the header and takes the first seven recording rows. With identification included,
        // the patient and recording identifiers and the start date and time sit between version
        // and record_count.
        var fields = ReadLines("metadata.csv").Skip(1).Take(7).Select(line => line.Split(',')[2]);
        Assert.Equal(["file_type", "version", "patient_id", "recording_id", "start_date", "start_time", "record_count"], fields);
    }

    [Fact]
    public async Task WaveformImagePng_HasTheSizeOfTheChosenPreset()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        // For these arguments Calculate returns 2560 × 960, the size checked on the decoded file.
        var size = WaveformImageExportSizing.Calculate(2, WaveformImageResolutionPreset.High);

        var result = await Run(document, new WaveformImageExporter(Snapshot(), size.Width, size.Height, WaveformImageFormat.Png), "view.png");

        Assert.True(result.Success);
        using var codec = SKCodec.Create(_files.PathOf("view.png"));
        Assert.Equal(SKEncodedImageFormat.Png, codec.EncodedFormat);
        Assert.Equal((2560, 960), (codec.Info.Width, codec.Info.Height));
    }

    [Fact]
    public async Task MeasurementCsv_QuotesFieldsThatNeedIt()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        MeasurementCsvRow[] rows =
        [
            new("Region statistics", "EEG Fp1", "Mean", "12.5", "uV", "1", "2", "ok", "visible, filtered"),
            new("Time delta", "EEG \"A\"", "Δt", "0.25", "s", "1", "1.25", "ok", "")
        ];

        await Run(document, new MeasurementCsvExporter(rows), "measurements.csv");

        var bytes = File.ReadAllBytes(_files.PathOf("measurements.csv"));
        // The file starts without a UTF-8 byte order mark, whose first byte would be 0xEF.
        Assert.NotEqual(0xEF, bytes[0]);
        // A field holding a comma or a quote is wrapped in quotes with its inner quotes doubled.
        // An empty last field stays bare, and each row ends in CRLF.
        Assert.Equal(
            MeasurementCsvExporter.Header + "\r\n" +
            "Region statistics,EEG Fp1,Mean,12.5,uV,1,2,ok,\"visible, filtered\"\r\n" +
            "Time delta,\"EEG \"\"A\"\"\",Δt,0.25,s,1,1.25,ok,\r\n",
            System.Text.Encoding.UTF8.GetString(bytes));
    }

    [Fact]
    public async Task HtmlReport_IsOneSelfContainedEncodedPage()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        // The title and the annotation text contain angle brackets, so the report must HTML-encode
        // them.
        var model = new RecordingReportModel(
            "Night <1>", "night.edf", new DateTimeOffset(2024, 1, 5, 14, 30, 0, TimeSpan.FromHours(2)), 0, 3,
            new RecordingReportOptions([ReportSection.Metadata, ReportSection.Waveform, ReportSection.Annotations, ReportSection.Measurements], false),
            ReportMetadataModel.From(document.Recording, document.Channels, includeSensitiveIdentification: false),
            new ReportWaveformModel(Snapshot(), 640, 360),
            new ReportAnnotationsModel([new("user-1", 1.5, 0.25, true, "<b>spike</b>", true)]),
            new ReportMeasurementsModel([new("Region statistics", "EEG Fp1", "Mean", "12.5", "uV", "1", "2", "ok", "")]));

        var result = await Run(document, new RecordingReportExporter(model), "report.html");

        Assert.True(result.Success);
        var html = File.ReadAllText(_files.PathOf("report.html"));
        Assert.Contains("<title>Night &lt;1&gt;</title>", html);
        // The timestamp is written with its own +02:00 offset rather than converted.
        Assert.Contains("2024-01-05 14:30:00 UTC+02:00", html);
        // The waveform is embedded as a base64 PNG data URI, which keeps the page to a single
        // file.
        Assert.Contains("src=\"data:image/png;base64,iVBORw0KGgo", html);
        Assert.Contains("<td>&lt;b&gt;spike&lt;/b&gt;</td>", html);
        Assert.Contains("<td>EEG Fp1</td>", html);
        // Splitting on the disclaimer gives one more piece than it has occurrences, so this
        // requires it exactly twice.
        Assert.Equal(2, html.Split(RecordingReportHtmlGenerator.Disclaimer).Length - 1);
        Assert.DoesNotContain("<script", html);
        Assert.DoesNotContain("Omitted content", html);
    }

    [Fact]
    public async Task ExistingFile_IsRefusedUnlessOverwriteIsAllowed_AndKeptWhole()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        var target = _files.PathOf("rows.csv");
        File.WriteAllText(target, "keep");
        var exporter = new MeasurementCsvExporter([new("S", "C", "M", "1", "u", "0", "1", "ok", "")]);
        var coordinator = _coordinators.For(document.Id);

        // Without an overwrite policy the existing target is refused and its content stays "keep";
        // with ExportOverwritePolicy.Overwrite it is replaced.
        var refused = await coordinator.RunAsync(exporter, new AtomicFileExportDestination(new(target)));
        Assert.Equal((ExportOutcome.Refused, ExportDiagnosticCategory.Overwrite), (refused.Outcome, refused.Category));
        Assert.Equal(ExportOperationStatusKind.Refused, coordinator.Status.Kind);
        Assert.Equal("keep", File.ReadAllText(target));

        var replaced = await coordinator.RunAsync(exporter, new AtomicFileExportDestination(new(target, ExportOverwritePolicy.Overwrite)));
        Assert.True(replaced.Success);
        Assert.StartsWith(MeasurementCsvExporter.Header, File.ReadAllText(target));
    }

    [Fact]
    public async Task FailedOrCancelledExport_LeavesNoFileBehind()
    {
        var document = await _files.OpenAsync(_files.Write("night.edf"));
        var coordinator = _coordinators.For(document.Id);
        using var cancelled = new CancellationTokenSource();
        // Cancelled before the run starts.
        cancelled.Cancel();

        var failed = await coordinator.RunAsync(new FailingExporter(), new AtomicFileExportDestination(new(_files.PathOf("failed.csv"))));
        var stopped = await coordinator.RunAsync(new MeasurementCsvExporter([]), new AtomicFileExportDestination(new(_files.PathOf("stopped.csv"))), cancelled.Token);

        Assert.Equal((ExportOutcome.Failed, ExportDiagnosticCategory.Io), (failed.Outcome, failed.Category));
        Assert.Equal(ExportOutcome.Cancelled, stopped.Outcome);
        // Only the recording remains: neither the target nor any other file written by the failed
        // or cancelled run is left in the folder.
        Assert.Equal(["night.edf"], Directory.GetFiles(_files.Folder).Select(Path.GetFileName));
    }

    private Task<ExportResult> Run(RecordingDocument document, IExporter exporter, string name) =>
        _coordinators.For(document.Id).RunAsync(exporter, new AtomicFileExportDestination(new(_files.PathOf(name))));

    /// <summary>
    /// Rows end in CRLF; RemoveEmptyEntries drops the empty piece after the final line break.
    /// </summary>
    private string[] ReadLines(string name) =>
        File.ReadAllText(_files.PathOf(name)).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The columns before the value match exactly; the value within the file's 16-bit resolution.</summary>
    private static void AssertRow(string line, string prefix, double value)
    {
        Assert.StartsWith(prefix, line);
        Assert.EndsWith(",source", line);
        // The value is the text between the prefix and the last comma, parsed with the invariant
        // culture so the decimal point reads the same in any locale; 0.02 is the allowed
        // tolerance.
        Assert.Equal(value, double.Parse(line[prefix.Length..line.LastIndexOf(',')], CultureInfo.InvariantCulture), 0.02);
    }

    /// <summary>
    /// Builds a two-channel viewport from rendering fixtures with two sine rows, for the image and
    /// report exports.
    /// </summary>
    private static WaveformViewportSnapshot Snapshot()
    {
        var channels = RenderingFixtures.Channels(2);
        var rows = RenderingFixtures.Rows(
            new ChannelPresentationState(channels), channels,
            RenderingFixtures.Sine(0, RenderingFixtures.Red, 50), RenderingFixtures.Sine(1, RenderingFixtures.Blue, 80));
        return new WaveformViewportSnapshot(rows, 0, 1, RenderingFixtures.Theme);
    }

    private sealed class FailingExporter : IExporter
    {
        public ExportKind Kind => new("failing");

        /// <summary>
        /// Writes three bytes before throwing, so the destination holds partial output when the
        /// IOException surfaces.
        /// </summary>
        public async Task<long> WriteAsync(Stream output, IProgress<ExportProgress> progress, CancellationToken cancellationToken)
        {
            await output.WriteAsync(new byte[] { 1, 2, 3 }, cancellationToken);
            throw new IOException("disk full");
        }
    }
}
