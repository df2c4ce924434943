/*
 * Registers five tool panes with the host at construction, then keeps them pointed at the
 * context's active document and view. Each ActiveChanged rebinds the channel table, moves the
 * measurement-snapshot and channel-activation subscriptions from the previously observed view to
 * the new one, and pushes the document or view into every pane. Channel-selection and snapshot
 * changes run the injected reschedule callbacks before refreshing the panes that depend on them.
 * Status reports from four panes are forwarded through StatusReported, and Dispose detaches every
 * subscription once.
 */
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Workbench;

/// <summary>
/// Coordinates the workbench's default tool panes for the active document. It binds the active
/// document's channels, annotations, recording information, measurements, and frequency analysis,
/// and follows the active view's measurement and channel activation events.
/// </summary>
public sealed class WorkbenchToolPaneController : IDisposable
{
    private readonly ActiveDocumentContext _context;
    private readonly IWorkbenchHost _host;
    private readonly ChannelTableController _channelTable;
    private readonly IChannelsPane _channels;
    private readonly IAnnotationsPane _annotations;
    private readonly IRecordingInformationPane _recordingInfo;
    private readonly IMeasurementsPane _measurements;
    private readonly IFrequencyAnalysisPane _frequency;
    /// <summary>
    /// Both callbacks come from the caller; this controller only decides when they run, never how
    /// the work is scheduled.
    /// </summary>
    private readonly Action _rescheduleActiveRegionStatistics;
    private readonly Action _rescheduleActiveFrequencyAnalysis;
    /// <summary>
    /// The view whose events are currently subscribed, kept so its handlers can be detached when
    /// the active view changes or on Dispose.
    /// </summary>
    private IRecordingDocumentView? _observedView;
    private bool _disposed;

    public WorkbenchToolPaneController(
        ActiveDocumentContext context,
        IWorkbenchHost host,
        ChannelTableController channelTable,
        IChannelsPane channels,
        IAnnotationsPane annotations,
        IRecordingInformationPane recordingInfo,
        IMeasurementsPane measurements,
        IFrequencyAnalysisPane frequency,
        Action rescheduleActiveRegionStatistics,
        Action rescheduleActiveFrequencyAnalysis)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _channelTable = channelTable ?? throw new ArgumentNullException(nameof(channelTable));
        _channels = channels ?? throw new ArgumentNullException(nameof(channels));
        _annotations = annotations ?? throw new ArgumentNullException(nameof(annotations));
        _recordingInfo = recordingInfo ?? throw new ArgumentNullException(nameof(recordingInfo));
        _measurements = measurements ?? throw new ArgumentNullException(nameof(measurements));
        _frequency = frequency ?? throw new ArgumentNullException(nameof(frequency));
        _rescheduleActiveRegionStatistics = rescheduleActiveRegionStatistics ??
            throw new ArgumentNullException(nameof(rescheduleActiveRegionStatistics));
        _rescheduleActiveFrequencyAnalysis = rescheduleActiveFrequencyAnalysis ??
            throw new ArgumentNullException(nameof(rescheduleActiveFrequencyAnalysis));

        // Measurements and annotations are registered hidden by default; the other three open
        // visible.
        RegisterPane(_channels, "Channels — visibility, selection, order, and pinning.");
        RegisterPane(_recordingInfo, "Recording information — file metadata and the active channel's header fields.");
        RegisterPane(_measurements, "Measurements — instant value, deltas, and region statistics for the active recording.", isVisibleByDefault: false);
        RegisterPane(_frequency, "Frequency analysis — the one-sided spectrum of the selected region's primary channel.");
        RegisterPane(_annotations, "Annotations - search, filter, sort, and navigate recording events.", isVisibleByDefault: false);

        _channels.ChannelSelectionChanged += OnChannelSelectionChanged;
        // The recording-information pane is the only one whose status reports are not forwarded.
        _annotations.StatusReported += OnPaneStatusReported;
        _channels.StatusReported += OnPaneStatusReported;
        _measurements.StatusReported += OnPaneStatusReported;
        _frequency.StatusReported += OnPaneStatusReported;
        _context.ActiveChanged += OnActiveChanged;
        // Binding once here makes the panes reflect a document that was already active before this
        // controller existed.
        BindActive();
    }

    public event EventHandler<WorkspaceStatus>? StatusReported;

    public void ShowChannels() => _host.ShowToolPane(_channels.Pane.ItemId);

    public void ShowAnnotations() => _host.ShowToolPane(_annotations.Pane.ItemId);

    public void ShowRecordingInformation() => _host.ShowToolPane(_recordingInfo.Pane.ItemId);

    public void ShowMeasurements() => _host.ShowToolPane(_measurements.Pane.ItemId);

    public void ShowFrequencyAnalysis() => _host.ShowToolPane(_frequency.Pane.ItemId);

    public void RefreshPresentations()
    {
        _recordingInfo.RefreshInspector();
        _measurements.Refresh();
        _frequency.Refresh();
    }

    private void RegisterPane(IActiveDocumentPane pane, string toolTip, bool isVisibleByDefault = true)
    {
        _host.OpenToolPane(pane.Pane, pane.View, pane.Zone, toolTip, isVisibleByDefault);
    }

    private void OnActiveChanged(object? sender, EventArgs e) => BindActive();

    private void BindActive()
    {
        var document = _context.ActiveDocument;
        if (document is null)
        {
            _channelTable.Unbind();
        }
        else
        {
            _channelTable.Bind(document);
        }

        // Detaching before attaching means a view that stays active across a change is not
        // subscribed twice, and a view that stops being active no longer drives these panes.
        if (_observedView is not null)
        {
            _observedView.MeasurementSnapshotChanged -= OnMeasurementSnapshotChanged;
            _observedView.ChannelActivationRequested -= OnChannelActivationRequested;
        }

        _observedView = _context.ActiveView;
        if (_observedView is not null)
        {
            _observedView.MeasurementSnapshotChanged += OnMeasurementSnapshotChanged;
            _observedView.ChannelActivationRequested += OnChannelActivationRequested;
        }

        // A null document or view is passed through when nothing is active; annotations receive
        // the view, the other panes the document.
        _channels.ShowDocument(document);
        _annotations.ShowView(_observedView);
        _recordingInfo.ShowDocument(document);
        _measurements.ShowDocument(document);
        _frequency.ShowDocument(document);
    }

    private void OnChannelSelectionChanged(object? sender, EventArgs e)
    {
        // For each selection change, the active view, if any, updates its channel presentation,
        // both computations are rescheduled, and three panes refresh.
        _observedView?.SyncActiveChannelPresentation();
        _rescheduleActiveRegionStatistics();
        _rescheduleActiveFrequencyAnalysis();
        _recordingInfo.RefreshInspector();
        _measurements.Refresh();
        _frequency.Refresh();
    }

    private void OnChannelActivationRequested(object? sender, DocumentChannelActivationEventArgs e)
    {
        // Events are ignored when they come from a view other than the one observed, or name a
        // document that is not the active one, so a late event from a previous view selects
        // nothing.
        if (!ReferenceEquals(sender, _observedView) ||
            _context.ActiveDocument is null ||
            !_context.ActiveDocument.Id.Equals(e.DocumentId))
        {
            return;
        }

        _channels.SelectPresentationFromWaveform(e.DocumentId, e.ChannelIndex, e.RowId, e.MemberId);
    }

    private void OnMeasurementSnapshotChanged(object? sender, EventArgs e)
    {
        // A snapshot change reschedules only the frequency analysis, not the region statistics,
        // and leaves the recording-information pane untouched.
        _rescheduleActiveFrequencyAnalysis();
        _measurements.Refresh();
        _frequency.Refresh();
    }

    private void OnPaneStatusReported(object? sender, WorkspaceStatus status)
    {
        // The controller re-raises the status with itself as the sender, so subscribers cannot
        // tell which pane reported it.
        StatusReported?.Invoke(this, status);
    }

    public void Dispose()
    {
        // A second Dispose returns here, so the handlers are never removed twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _context.ActiveChanged -= OnActiveChanged;
        _channels.ChannelSelectionChanged -= OnChannelSelectionChanged;
        _channels.StatusReported -= OnPaneStatusReported;
        _annotations.StatusReported -= OnPaneStatusReported;
        _measurements.StatusReported -= OnPaneStatusReported;
        _frequency.StatusReported -= OnPaneStatusReported;
        if (_observedView is not null)
        {
            _observedView.MeasurementSnapshotChanged -= OnMeasurementSnapshotChanged;
            _observedView.ChannelActivationRequested -= OnChannelActivationRequested;
        }

        // Clearing the field drops the reference to the last observed view.
        _observedView = null;
    }
}
