using EDFStudio.App.Export;
using EDFStudio.App.ViewModels;

namespace EDFStudio.App.Shell;

/// <summary>
/// The frequency analysis pane's export: the same analysis summary and tab-separated
/// frequency/value table the pane copies, written as a text file.
/// </summary>
public sealed class FrequencyAnalysisExporter : IExporter
{
    private readonly FrequencyAnalysisState _state;
    private readonly string _recordingName;
    private readonly string _recordingPath;

    public FrequencyAnalysisExporter(FrequencyAnalysisState state, string recordingName, string recordingPath)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _recordingName = recordingName ?? string.Empty;
        _recordingPath = recordingPath ?? string.Empty;
    }

    public ExportKind Kind => new("frequency-analysis");

    /// <summary>Nothing is written for a spectrum that is not resolved.</summary>
    public bool HasContent => !FrequencyAnalysisClipboard.Build(_state, _recordingName, _recordingPath).IsEmpty;

    public async Task<long> WriteAsync(Stream output, IProgress<ExportProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(output);
        var payload = FrequencyAnalysisClipboard.Build(_state, _recordingName, _recordingPath);
        var bytes = ExportFormatting.Utf8WithoutBom.GetBytes(payload.Text + "\n\n" + payload.Tsv);
        await output.WriteAsync(bytes, cancellationToken);
        await output.FlushAsync(cancellationToken);
        progress?.Report(ExportProgress.Determinate(bytes.Length, bytes.Length));
        return bytes.Length;
    }
}
