/*
 * Shows one recording's measurement results and an editor for the completed time region, as a
 * workbench tool pane. Refresh builds one results state from three per-document controllers and
 * the document's measurement snapshot, passes it to the results view, then updates the region
 * editor. Controller StateChanged events and ShowDocument both lead to Refresh. Option changes and
 * applies force a region-editor redraw. Pressing Enter or the apply button parses the text fields,
 * writes the region back to the measurement session, and raises status and region-changed events.
 * Without forcing, the editor fields are rewritten only when the session revision or the active
 * channel has moved.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EDFStudio.App.Measurements;
using EDFStudio.App.ViewModels;
using EDFStudio.App.Workbench;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Controls;

public partial class MeasurementsPaneView : UserControl, IMeasurementsPane
{
    private readonly MeasurementValueController _measurementValues;
    private readonly AmplitudeDeltaController _amplitudeDeltas;
    private readonly RegionStatisticsController _regionStats;
    private RecordingDocument? _document;
    /// <summary>
    /// Session revision last written into the editor, paired with the channel below; when both
    /// still match, RefreshRegionEditor leaves the fields alone so text being typed survives
    /// unrelated refreshes. -1 is the reset value used when the document changes or is cleared.
    /// </summary>
    private long _displayedRegionRevision = -1;
    private int? _displayedActiveChannelIndex;
    /// <summary>
    /// True while the editor fields are being filled in code, so
    /// RegionEditorOption_SelectionChanged ignores selection events raised during that time instead
    /// of forcing another redraw.
    /// </summary>
    private bool _updatingRegionEditor;

    public event EventHandler<WorkspaceStatus>? StatusReported;
    public event EventHandler<ExactRegionChangedEventArgs>? ExactRegionChanged;
    public event EventHandler<Export.MeasurementExportRequest>? ExportRequested;

    public bool CanExportResults => MeasurementResults.HasExportableResults;

    public void RequestExportAll()
        => MeasurementResults.RequestExportAll();

    public IReadOnlyList<Export.MeasurementCsvRow> ProjectMeasurementRows()
        => MeasurementResults.ProjectResults();

    public MeasurementsPaneView(
        MeasurementValueController measurementValues,
        AmplitudeDeltaController amplitudeDeltas,
        RegionStatisticsController regionStats)
    {
        _measurementValues = measurementValues ?? throw new ArgumentNullException(nameof(measurementValues));
        _amplitudeDeltas = amplitudeDeltas ?? throw new ArgumentNullException(nameof(amplitudeDeltas));
        _regionStats = regionStats ?? throw new ArgumentNullException(nameof(regionStats));
        InitializeComponent();
        MeasurementResults.SetClipboardService(new Services.WpfClipboardService());
        MeasurementResults.CopyReported += OnMeasurementCopyReported;
        // Re-raises the results view's export requests with this pane as sender.
        MeasurementResults.ExportRequested += (_, request) => ExportRequested?.Invoke(this, request);
        // All three controllers share one handler, which refreshes only when the event names the
        // document currently shown.
        _measurementValues.StateChanged += OnMeasurementStateChanged;
        _amplitudeDeltas.StateChanged += OnMeasurementStateChanged;
        _regionStats.StateChanged += OnMeasurementStateChanged;
    }

    public WorkbenchToolPane Pane => WorkbenchToolPane.Measurements;
    public WorkbenchDockZone Zone => Pane.Placement.Zone;
    public FrameworkElement View => this;

    public void ShowDocument(RecordingDocument document)
    {
        _document = document;
        // Resetting the displayed revision and channel makes the next editor update rewrite the
        // fields for the new document, even if its session revision equals the previous
        // document's.
        _displayedRegionRevision = -1;
        _displayedActiveChannelIndex = null;
        Refresh();
    }

    public RecordingDocumentId? DocumentId => _document?.Id;

    public void Refresh()
    {
        if (_document is null)
        {
            // With no document, the results view gets the empty state and RefreshRegionEditor
            // collapses the editor.
            MeasurementResults.ShowResults(MeasurementResultsState.Empty);
            RefreshRegionEditor();
            return;
        }

        var snapshot = _document.State.Measurements.Snapshot;
        var value = _measurementValues.StateFor(_document.Id);
        // The time delta comes straight from the snapshot and the recording duration; no
        // controller is consulted for it.
        var delta = TimeDeltaState.FromSnapshot(_document.Id, _document.State.RecordingDurationSeconds, snapshot);
        // The controller's amplitude state is used only in the TwoPointCompleted phase; in
        // other phases it comes from the snapshot's phase.
        var amp = snapshot.Phase == MeasurementPhase.TwoPointCompleted
            ? _amplitudeDeltas.StateFor(_document.Id)
            : AmplitudeDeltaState.FromPhase(snapshot);
        var regionStats = _regionStats.StateFor(_document.Id);
        // Yields channel -1 and an empty label when the snapshot has no first point.
        var (channel, label) = TwoPointChannelProvenance(_document, snapshot);
        var results = MeasurementResultsState.For(
            _document.Id,
            _document.DisplayName,
            _document.FilePath,
            value,
            delta,
            amp,
            regionStats,
            channel,
            label);
        MeasurementResults.ShowResults(results);
        RefreshRegionEditor();
    }

    /// <summary>
    /// force skips the unchanged-revision-and-channel check. It is passed after a mode or basis
    /// change and after a successful apply, when the fields must be reformatted even though the
    /// revision may not have moved.
    /// </summary>
    private void RefreshRegionEditor(bool force = false)
    {
        if (_document is null)
        {
            RegionEditorPanel.Visibility = Visibility.Collapsed;
            _displayedRegionRevision = -1;
            _displayedActiveChannelIndex = null;
            return;
        }

        var session = _document.State.Measurements;
        var region = session.Snapshot.CompletedRegion;
        if (region is null)
        {
            RegionEditorPanel.Visibility = Visibility.Collapsed;
            // Records revision and channel even while hidden, so once a region exists the editor
            // redraws only if either has moved since this point.
            _displayedRegionRevision = session.Revision;
            _displayedActiveChannelIndex = _document.State.Presentations.ActiveSourceChannelIndex;
            return;
        }

        RegionEditorPanel.Visibility = Visibility.Visible;
        var activeChannelIndex = _document.State.Presentations.ActiveSourceChannelIndex;
        // Example: revision still 7 and active channel still 2 since the last redraw means the
        // fields, including any half-typed text, stay as they are.
        if (!force
            && _displayedRegionRevision == session.Revision
            && _displayedActiveChannelIndex == activeChannelIndex)
        {
            return;
        }

        _updatingRegionEditor = true;
        try
        {
            var context = CreateRegionContext(_document, region);
            var mode = SelectedTag(RegionModeCombo, RegionTimeDisplayMode.Seconds);
            var basis = SelectedTag(RegionBasisCombo, RegionEditBasis.StartAndEnd);
            var fields = ExactRegionEditorModel.Format(context, mode, basis);
            RegionStartInput.Text = fields.Start;
            RegionEndInput.Text = fields.End;
            RegionDurationInput.Text = fields.Duration;
            RegionStartInput.IsReadOnly = !fields.StartEditable;
            RegionEndInput.IsReadOnly = !fields.EndEditable;
            RegionDurationInput.IsReadOnly = !fields.DurationEditable;
            RegionModeDescription.Text = fields.ModeDescription;
            // A successful redraw clears any validation error left from an earlier apply.
            RegionValidationText.Visibility = Visibility.Collapsed;
            RegionValidationText.Text = string.Empty;
            _displayedRegionRevision = session.Revision;
            _displayedActiveChannelIndex = activeChannelIndex;
        }
        finally
        {
            _updatingRegionEditor = false;
        }
    }

    private static ExactRegionEditorContext CreateRegionContext(
        RecordingDocument document,
        SelectedTimeRegion region)
    {
        // Annotation channels are left out of the sample axes; each other channel contributes its
        // index, label, sample rate and total sample count.
        var axes = document.Channels
            .Where(channel => !channel.IsAnnotation)
            .Select(channel => new RegionSampleAxis(
                channel.Index,
                channel.Label,
                channel.SampleRate,
                channel.TotalSamples))
            .ToArray();
        return new ExactRegionEditorContext(
            document.Id,
            document.State.RecordingDurationSeconds,
            region,
            axes,
            document.State.Presentations.ActiveSourceChannelIndex);
    }

    private void RegionEditorOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingRegionEditor || _document is null)
        {
            return;
        }

        RefreshRegionEditor(force: true);
    }

    private void RegionInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        ApplyExactRegion();
        e.Handled = true;
    }

    private void RegionApply_Click(object sender, RoutedEventArgs e)
        => ApplyExactRegion();

    /// <summary>
    /// Applies in two stages: ExactRegionEditorModel parses and checks the three text fields, then
    /// the session may still reject the replacement. Either failure is shown inline and the editor
    /// is not redrawn.
    /// </summary>
    private void ApplyExactRegion()
    {
        if (_document is null || _document.State.Measurements.Snapshot.CompletedRegion is not { } currentRegion)
        {
            return;
        }

        var context = CreateRegionContext(_document, currentRegion);
        var mode = SelectedTag(RegionModeCombo, RegionTimeDisplayMode.Seconds);
        var basis = SelectedTag(RegionBasisCombo, RegionEditBasis.StartAndEnd);
        var result = ExactRegionEditorModel.TryApply(
            context,
            mode,
            basis,
            RegionStartInput.Text,
            RegionEndInput.Text,
            RegionDurationInput.Text);
        if (!result.Success || result.Region is null)
        {
            ShowRegionError(result.Error);
            return;
        }

        var update = _document.State.Measurements.ReplaceCompletedRegion(result.Region);
        if (!update.Success)
        {
            // A generic message is used when the session reports failure without an error text.
            ShowRegionError(update.Error ?? "The region could not be updated.");
            return;
        }

        RefreshRegionEditor(force: true);
        // A status is reported whether or not the region changed. ExactRegionChanged is raised
        // only when it did change.
        StatusReported?.Invoke(this, WorkspaceStatus.Info(update.Changed ? "Exact region updated." : "The exact region is unchanged."));
        if (update.Changed)
        {
            ExactRegionChanged?.Invoke(this, new ExactRegionChangedEventArgs(_document.Id));
        }
    }

    private void ShowRegionError(string? message)
    {
        RegionValidationText.Text = message;
        RegionValidationText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reads the selected ComboBoxItem's string Tag as an enum value; no selection, a non-string
    /// tag or text that does not parse all yield the fallback.
    /// </summary>
    private static T SelectedTag<T>(ComboBox combo, T fallback)
        where T : struct, Enum
    {
        if (combo.SelectedItem is ComboBoxItem { Tag: string raw }
            && Enum.TryParse<T>(raw, out var value))
        {
            return value;
        }

        return fallback;
    }

    private static (int channel, string label) TwoPointChannelProvenance(
        RecordingDocument document,
        MeasurementSessionSnapshot snapshot)
    {
        var first = snapshot.FirstPoint;
        if (first is null)
        {
            return (-1, string.Empty);
        }

        var channel = first.Channel.ChannelIndex;
        // An index outside the document's channel list keeps the index but gives an empty label.
        var label = channel >= 0 && channel < document.Channels.Count
            ? document.Channels[channel].Label
            : string.Empty;
        return (channel, label);
    }

    private void OnMeasurementStateChanged(object? sender, MeasurementValueChangedEventArgs e)
    {
        if (_document is not null && _document.Id.Equals(e.DocumentId))
        {
            Refresh();
        }
    }

    private void OnMeasurementCopyReported(object? sender, MeasurementCopyEventArgs e)
    {
        // A successful copy becomes an info status, a failed copy a warning, both carrying the
        // copy event's message.
        StatusReported?.Invoke(this, e.Success ? WorkspaceStatus.Info(e.Message) : WorkspaceStatus.Warning(e.Message));
    }
}
