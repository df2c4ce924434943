using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EDFStudio.App.Export;
using EDFStudio.App.Services;
using EDFStudio.App.ViewModels;
using EDFStudio.App.Workbench;
using EDFStudio.Core.Analysis;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;

namespace EDFStudio.App.Controls;

/// <summary>
/// Frequency analysis pane: the spectrum and band powers of the active document's selected
/// region on its primary channel, with copy and an export request for the host.
/// </summary>
public partial class FrequencyAnalysisPaneView : UserControl, IFrequencyAnalysisPane
{
    private readonly FrequencyAnalysisRunner _runner;
    private readonly IClipboardService _clipboard;
    private WaveformTheme _theme;
    private RecordingDocument? _document;

    public FrequencyAnalysisPaneView(IFrequencyAnalysisService service, WaveformTheme theme)
        : this(service, theme, new WpfClipboardService())
    {
    }

    public FrequencyAnalysisPaneView(IFrequencyAnalysisService service, WaveformTheme theme, IClipboardService clipboard)
    {
        _runner = new FrequencyAnalysisRunner(service ?? throw new ArgumentNullException(nameof(service)));
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        InitializeComponent();
        _runner.StateChanged += OnStateChanged;
        Render();
    }

    public WorkbenchToolPane Pane => WorkbenchToolPane.FrequencyAnalysis;

    public WorkbenchDockZone Zone => Pane.Placement.Zone;

    public FrameworkElement View => this;

    /// <summary>The analysis shown now; what an export of the spectrum writes.</summary>
    public FrequencyAnalysisState State => _runner.State;

    public event EventHandler<WorkspaceStatus>? StatusReported;

    public event EventHandler<FrequencyAnalysisExportRequest>? ExportRequested;

    public void ShowDocument(RecordingDocument? document)
    {
        _document = document;
        Reschedule();
    }

    /// <summary>Analyses the document's current selection when it moved; the tool-pane controller's reschedule action.</summary>
    public void Reschedule() => _ = _runner.RescheduleAsync(_document);

    public void Refresh() => Render();

    public void ApplyTheme(WaveformTheme theme)
    {
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        Render();
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(Render);
            return;
        }

        Render();
    }

    private void Render()
    {
        var state = _runner.State;
        var presentation = AuxiliaryPanePresentationPolicy.Create(
            AuxiliaryPanePresentationPolicy.ClassifyFrequency(state), state.IsResolved && state.Spectrum.Count > 0);
        SummaryText.Text = state.Summary;
        EmptyText.Text = state.HasContent ? state.Summary : "Select a region with the Region tool to see its spectrum.";
        EmptyText.Visibility = presentation.ShowsEmptyState ? Visibility.Visible : Visibility.Collapsed;
        SpectrumContent.Visibility = presentation.ShowPrimaryContent ? Visibility.Visible : Visibility.Collapsed;
        CopySummaryButton.IsEnabled = presentation.ShowsCopyCommand;
        CopyTableButton.IsEnabled = presentation.ShowsCopyCommand;
        ExportButton.IsEnabled = presentation.ShowsCopyCommand;
        Spectrum.SetModel(presentation.ShowPrimaryContent
            ? SpectrumPlotMapper.Map(
                state.Frequencies,
                state.Spectrum,
                state.Config?.Normalization.ToString() ?? string.Empty,
                state.SpectrumUnit,
                state.ChannelIndex,
                _theme,
                state.Dominant.Found,
                state.Dominant.FrequencyHz,
                state.Dominant.Value)
            : null);
        BandList.ItemsSource = state.BandPowers.Select(band => new BandRow(
            band.Name,
            $"{Number(band.LowerHz)}–{Number(band.UpperHz)}",
            $"{NumericPresentationPolicy.Display(band.AbsolutePower)} {band.PowerUnit}",
            (band.RelativePower * 100).ToString("0.#", CultureInfo.CurrentCulture) + " %")).ToArray();
    }

    private void CopySummary_Click(object sender, RoutedEventArgs e) => Copy(payload => payload.Text, "Frequency analysis summary copied.");

    private void CopyTable_Click(object sender, RoutedEventArgs e) => Copy(payload => payload.Tsv, "Spectrum table copied.");

    private void Copy(Func<MeasurementClipboardPayload, string> part, string done)
    {
        var payload = FrequencyAnalysisClipboard.Build(_runner.State, _document?.DisplayName ?? string.Empty, _document?.FilePath ?? string.Empty);
        if (payload.IsEmpty)
        {
            return;
        }

        StatusReported?.Invoke(this, _clipboard.TrySetText(part(payload))
            ? WorkspaceStatus.Info(done)
            : WorkspaceStatus.Warning("The clipboard is in use by another program. Try again."));
    }

    private void Export_Click(object sender, RoutedEventArgs e) => ExportRequested?.Invoke(this, new FrequencyAnalysisExportRequest());

    private static string Number(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>One row of the band power list.</summary>
    public sealed record BandRow(string Name, string Range, string Absolute, string Relative);
}
