/*
 * Ties one recording's state to a waveform surface and an overview timeline, and routes every
 * input to controllers that change that state. Rendering runs in two steps: RequestRender builds a
 * request from the window, the visible channels, a point budget taken from the surface width and
 * the theme, and the coordinator answers through the IWaveformRenderSink methods on the
 * dispatcher. ApplySeries keeps the drawn rows in _rows, and the amplitude-scale commands and the
 * active-row lookup work from them. When a controller reports a navigation change,
 * OnNavigationChanged redraws and raises NavigationChanged. Every measurement edit goes through
 * AfterMeasurementChange, which raises MeasurementSnapshotChanged only when the measurement
 * revision moved. Dispose cancels the annotation load and unhooks the shared annotations and
 * preferences.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using EDFStudio.App.Export;
using EDFStudio.App.ViewModels;
using EDFStudio.App.Workbench;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Scale;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;
using Microsoft.Win32;

namespace EDFStudio.App.Controls;

/// <summary>
/// The document tab of one recording: its stacked waveform rows drawn through the render
/// coordinator, the overview timeline, keyboard and pointer navigation, annotation overlays,
/// measurement gestures and the amplitude-scale and selected-region commands. Every command acts
/// on the document's own state; the view redraws from that state.
/// </summary>
public partial class RecordingDocumentView : UserControl, IRecordingDocumentView, IWaveformRenderSink, IDisposable
{
    /// <summary>
    /// Used twice: by the visible-waveform loader built in the constructor and by each CSV export.
    /// </summary>
    private readonly IEdfReaderAccess _readers;
    private readonly DocumentExportCoordinators _exports;
    /// <summary>
    /// Holds the wheel-zoom mode that OnSurfaceWheelZoom checks first, before the saved preference.
    /// </summary>
    private readonly AmplitudeWheelZoomSession _wheelZoom;
    /// <summary>
    /// Shared with other views; its Changed event is hooked in the constructor and unhooked in
    /// Dispose.
    /// </summary>
    private readonly WaveformDisplayPreferencesService _preferences;
    /// <summary>
    /// Assigned in the constructor after InitializeComponent and disposed in Dispose, so no render
    /// request is made once the view is disposed.
    /// </summary>
    private readonly WaveformRenderCoordinator _coordinator;
    /// <summary>
    /// Serves surface panning and wheeling, and also wheeling on the overview timeline.
    /// </summary>
    private readonly WaveformNavigationController _navigation = new();
    private readonly RecordingNavigationCommandController _commands = new();
    private readonly NavigationShortcutDispatcher _shortcuts = new();
    private readonly AnnotationNavigationController _annotationNavigation = new();
    /// <summary>
    /// Keeps the drag state of the overview's selection, apart from the surface pan drag held by
    /// _navigation.
    /// </summary>
    private readonly OverviewTimelineController _overview = new();
    private readonly MeasurementGestureRouter _gestures = new();
    /// <summary>
    /// Holds the region as it was when an edge drag began; every update is computed from it.
    /// </summary>
    private readonly RegionAdjustmentSession _regionAdjustment = new();
    /// <summary>
    /// Its token goes only to the annotation load, and Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Replaced by ApplyTheme and copied into each render request.
    /// </summary>
    private WaveformTheme _theme;
    /// <summary>
    /// Rows of the last applied render that have at least one series; empty until the first
    /// ApplySeries.
    /// </summary>
    private IReadOnlyList<WaveformPresentationSeriesRow> _rows = [];
    /// <summary>
    /// The region captured when the annotation entry opened, so a selection changed while typing
    /// does not move the annotation; null while the entry is closed.
    /// </summary>
    private SelectedTimeRegion? _annotationRegion;
    /// <summary>
    /// The last measurement revision the view has seen; AfterMeasurementChange compares against it.
    /// </summary>
    private long _measurementRevision;
    private bool _disposed;

    public RecordingDocumentView(
        RecordingDocument document,
        IEdfReaderAccess readers,
        RecordingAnnotations annotations,
        DocumentExportCoordinators exports,
        AmplitudeWheelZoomSession wheelZoom,
        WaveformDisplayPreferencesService preferences,
        WaveformTheme theme)
    {
        // All arguments are checked before InitializeComponent runs, so a null one throws before
        // any control is built.
        Document = document ?? throw new ArgumentNullException(nameof(document));
        _readers = readers ?? throw new ArgumentNullException(nameof(readers));
        Annotations = annotations ?? throw new ArgumentNullException(nameof(annotations));
        _exports = exports ?? throw new ArgumentNullException(nameof(exports));
        _wheelZoom = wheelZoom ?? throw new ArgumentNullException(nameof(wheelZoom));
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        // Creates Surface, Overview and the other named controls that every later step uses.
        InitializeComponent();

        // Reads through the same reader access that the exporter later gets.
        var loader = new EdfVisibleWaveformLoader(readers);
        // Samples are read off the UI thread; results come back through the dispatcher, and only
        // the newest request reaches ApplySeries.
        _coordinator = new WaveformRenderCoordinator(
            (request, token) => request.Signal is { } signal
                ? loader.PrepareAsync(signal, request.Document, request.Theme, request.PointBudget, token)
                : Task.FromResult<IReadOnlyList<WaveformSeries>>([]),
            this,
            action => Dispatcher.InvokeAsync(action));
        // Starts from the current revision, so measurements the document already holds don't raise
        // a snapshot change at the first redraw.
        _measurementRevision = document.State.Measurements.Revision;

        // A recording opened fresh starts at the preferred window length; one already navigated
        // (a restored project) keeps its window.
        if (document.State.NavigationVersion == 0 && document.State.HasViewableDuration)
        {
            document.State.SetWindow(ActiveTimeWindow.FromStartAndDuration(0, preferences.Current.DefaultWindowDurationSeconds));
        }

        // Theme and display preferences are applied before the first render request, so the first
        // drawing already uses them.
        Surface.ApplyTheme(theme);
        ApplyDisplayPreferences();
        Surface.InteractionMode = MeasurementGestureRouter.ToInteractionMode(document.State.Measurements.Tool);
        Surface.SetActiveChannel(document.State.Channels.ActiveChannelIndex);
        // Handlers are hooked before the overview updates and before rendering starts, so no early
        // event is lost.
        HookSurface();
        HookOverview();
        // Hooked before the load starts, so the Changed raised by the load's rebuild reaches
        // OnAnnotationsChanged.
        Annotations.Changed += OnAnnotationsChanged;
        _preferences.Changed += OnPreferencesChanged;
        UpdateOverview();
        UpdateOverviewRegion();
        RequestRender();
        // Fire-and-forget; LoadAnnotationsAsync swallows the cancellation that Dispose causes and
        // reports any other status.
        _ = LoadAnnotationsAsync();
    }

    public RecordingDocument Document { get; }

    /// <summary>The recording's and the user's annotations, shared with the annotations pane.</summary>
    public RecordingAnnotations Annotations { get; }

    /// <summary>
    /// Inactive, and any other measurement tool, shows as Navigate.
    /// </summary>
    public InteractionTool CurrentTool => Document.State.Measurements.Tool switch
    {
        MeasurementTool.Point => InteractionTool.Point,
        MeasurementTool.TwoPoint => InteractionTool.TwoPoint,
        MeasurementTool.Region => InteractionTool.Region,
        _ => InteractionTool.Navigate
    };

    /// <summary>
    /// Raised by ActivateInteractionTool only when CurrentTool actually differs afterwards.
    /// </summary>
    public event EventHandler? InteractionToolChanged;

    /// <summary>
    /// Raised after new rows are applied and after the active channel is synced, since the scale
    /// ranges come from the drawn rows.
    /// </summary>
    public event EventHandler? AmplitudeScaleContextChanged;

    /// <summary>
    /// Raised from AfterMeasurementChange, and only when the measurement revision moved.
    /// </summary>
    public event EventHandler? MeasurementSnapshotChanged;

    /// <summary>
    /// Passes on the surface's request with this document's id added.
    /// </summary>
    public event EventHandler<DocumentChannelActivationEventArgs>? ChannelActivationRequested;

    /// <summary>Raised after the visible window or cursor moved.</summary>
    public event EventHandler? NavigationChanged;

    /// <summary>Messages for the status bar: navigation, gestures, annotations, exports, read failures.</summary>
    public event EventHandler<WorkspaceStatus>? StatusReported;

    /// <summary>Draws the document's current window and visible rows again.</summary>
    public void RequestRender()
    {
        // After Dispose the coordinator is disposed, so no request may reach it.
        if (_disposed)
        {
            return;
        }

        var state = Document.State;
        // The point budget follows the surface width; SizeChanged calls this method again whenever
        // the width changes.
        _coordinator.Request(new WaveformRenderRequest(
            Document,
            state.Window,
            state.Presentations.VisibleSourceChannels(),
            WaveformPointBudget.FromViewportWidth(Surface.ActualWidth),
            _theme));
    }

    /// <summary>
    /// The measurements were changed outside the view (the exact region editor, a restored
    /// project): the overlays draw them through the measurement-change path. The caller handles
    /// the change, so it is not reported again as a snapshot change.
    /// </summary>
    public void RefreshMeasurementOverlays()
    {
        // Taking the revision first lets AfterMeasurementChange find no difference, so it only
        // redraws.
        _measurementRevision = Document.State.Measurements.Revision;
        AfterMeasurementChange();
    }

    public void ActivateInteractionTool(InteractionTool tool)
    {
        // Taken before activation so the change event can be raised only when the effective tool
        // differs.
        var previous = CurrentTool;
        // A gesture in progress belongs to the old tool.
        Surface.CancelMeasurementGesture();
        // Drops the router's own region draft too, apart from the surface's gesture.
        _gestures.CancelRegion();
        // Navigate, and any other tool, turns measurement off.
        var measurementTool = tool switch
        {
            InteractionTool.Point => MeasurementTool.Point,
            InteractionTool.TwoPoint => MeasurementTool.TwoPoint,
            InteractionTool.Region => MeasurementTool.Region,
            _ => MeasurementTool.Inactive
        };
        var result = Document.State.Measurements.ActivateTool(measurementTool);
        // Read back from the state rather than from the requested tool, so a refused activation
        // leaves the surface in the mode still in effect.
        Surface.InteractionMode = MeasurementGestureRouter.ToInteractionMode(Document.State.Measurements.Tool);
        if (!result.Success)
        {
            Report(WorkspaceStatus.Warning(result.Error ?? "The tool could not be selected."));
        }
        else
        {
            // The hint depends on the tool, the measurement phase and whether the recording has a
            // viewable duration.
            var presentation = InteractionToolPresenter.Present(CurrentTool, Document.State.Measurements.Phase, Document.State.HasViewableDuration);
            Report(WorkspaceStatus.Info($"{presentation.Title}: {presentation.GestureHint}"));
        }

        if (CurrentTool != previous)
        {
            InteractionToolChanged?.Invoke(this, EventArgs.Empty);
        }

        // Runs whether or not activation succeeded, because the cancelled gesture may already have
        // changed the overlays.
        AfterMeasurementChange();
    }

    /// <summary>
    /// True only when the active row, resolved to its top-level row, is among the drawn rows.
    /// </summary>
    public bool CanAdjustAmplitudeScale => ActiveRow() is not null;

    public bool CanFitAllVisibleAmplitudeScales => _rows.Count > 0;

    public ScaleUpdateResult ExecuteAmplitudeScale(VerticalAmplitudeScaleCommand command)
    {
        // ActiveRow is null both when no row is active and when the active row isn't drawn.
        if (ActiveRow() is not { } row)
        {
            return ScaleUpdateResult.Fail("Select a visible ordinary channel or composite chart first.");
        }

        // FitVisible fits the row to its data; every other command zooms from the range the row
        // shows now.
        return ApplyScale(command == VerticalAmplitudeScaleCommand.FitVisible
            ? PresentationAmplitudeScaleCommands.FitVisible(Document, row.Presentation.Id)
            : PresentationAmplitudeScaleCommands.Zoom(
                Document, row.Presentation.Id, WaveformPresentationRangeResolver.Resolve(row), command));
    }

    /// <summary>
    /// One call fits every drawn row; ApplyScale redraws once if anything changed.
    /// </summary>
    public ScaleUpdateResult FitAllVisibleAmplitudeScales() =>
        _rows.Count == 0
            ? ScaleUpdateResult.Fail("Open a recording with at least one visible ordinary chart first.")
            : ApplyScale(PresentationAmplitudeScaleCommands.FitVisibleMany(Document, _rows.Select(row => row.Presentation.Id)));

    /// <summary>The ranges each drawn row fits automatically and shows now, for the amplitude-scale dialog.</summary>
    public AmplitudeScaleDialogContext CreateAmplitudeScaleContext() => new(
        _rows.ToDictionary(row => row.Presentation.Id, WaveformPresentationRangeResolver.ResolveAutomatic),
        _rows.ToDictionary(row => row.Presentation.Id, WaveformPresentationRangeResolver.Resolve));

    /// <summary>
    /// An empty region counts as none for every region command.
    /// </summary>
    public bool CanUseCompletedRegion => Document.State.SelectedRegion is { IsEmpty: false };

    public void ZoomToCompletedRegion()
    {
        // The window spans the region exactly; navigation is reported only when SetWindow says the
        // window changed.
        if (Document.State.SelectedRegion is { IsEmpty: false } region
            && Document.State.SetWindow(ActiveTimeWindow.Create(region.Start.Seconds, region.End.Seconds)))
        {
            OnNavigationChanged();
        }
    }

    /// <summary>Asks for the annotation's text above the waveform; Add saves it in the sidecar.</summary>
    public void AddAnnotationForCompletedRegion()
    {
        // Without a non-empty region the entry panel stays closed.
        if (Document.State.SelectedRegion is not { IsEmpty: false } region)
        {
            return;
        }

        // Held until Add or Cancel, independent of later selection changes.
        _annotationRegion = region;
        AnnotationEntryLabel.Text =
            $"Annotate {NumericPresentationPolicy.Display(region.Start.Seconds)} s – {NumericPresentationPolicy.Display(region.End.Seconds)} s:";
        AnnotationTextBox.Clear();
        // The panel opens empty and takes focus, so Enter commits and Escape closes through
        // AnnotationTextBox_KeyDown.
        AnnotationEntryPanel.Visibility = Visibility.Visible;
        AnnotationTextBox.Focus();
    }

    /// <summary>Writes the selected region's visible signals to a CSV file the user chooses.</summary>
    public async void ExportCompletedRegion()
    {
        if (Document.State.SelectedRegion is not { IsEmpty: false } region)
        {
            return;
        }

        // The export window is the region itself, not the visible window.
        var window = ActiveTimeWindow.Create(region.Start.Seconds, region.End.Seconds);
        // Fails when no ordinary channel is visible; composites counts the composite charts that
        // are left out.
        if (!WaveformExportSelection.TryBuild(Document, window, out var request, out var composites))
        {
            Report(WorkspaceStatus.Warning("No visible ordinary channel to export. Show a channel in the Channels pane."));
            return;
        }

        // For a display name such as "night.edf" the suggested file is "night-region.csv".
        var dialog = new SaveFileDialog
        {
            Title = "Export selected region",
            Filter = "CSV files (*.csv)|*.csv",
            FileName = Path.GetFileNameWithoutExtension(Document.DisplayName) + "-region.csv",
            OverwritePrompt = true
        };
        // ShowDialog returns a nullable bool; cancel or close leaves it other than true and
        // nothing is written.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        try
        {
            // The destination overwrites because the dialog has already asked about an existing
            // file.
            var result = await _exports.For(Document.Id).RunAsync(
                new WaveformCsvExporter(Document.Id, Document.FilePath, request!.Channels, _readers),
                new AtomicFileExportDestination(new ExportDestinationRequest(dialog.FileName, ExportOverwritePolicy.Overwrite)));
            // The note on left-out composite charts is added only to a successful export's
            // message.
            var message = composites > 0 && result.Success
                ? $"{result.Message} {composites} composite chart(s) were left out; only source channels are exported."
                : result.Message;
            Report(result.Success ? WorkspaceStatus.Info(message) : WorkspaceStatus.Warning(message));
        }
        catch (ObjectDisposedException)
        {
            // The recording closed while the dialog was open.
        }
    }

    public void ClearCompletedRegion()
    {
        // Nothing happens without a non-empty region; otherwise the measurement state is cleared
        // and the overlays and overview region follow.
        if (CanUseCompletedRegion)
        {
            Document.State.Measurements.Clear();
            AfterMeasurementChange();
        }
    }

    /// <summary>Shows the channel selected in the Channels pane as active and redraws.</summary>
    public void SyncActiveChannelPresentation()
    {
        // The highlight, the time axis and the rows all follow the active channel, so all three
        // are refreshed.
        Surface.SetActiveChannel(Document.State.Channels.ActiveChannelIndex);
        // The sample time axis follows the active channel.
        ApplyTimeAxis();
        RequestRender();
        // Scale commands act on the active row, so the dialog context may have changed.
        AmplitudeScaleContextChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ApplyTheme(WaveformTheme theme)
    {
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        // Overlays are redrawn at once with the new theme, while the rows redraw when the
        // asynchronous render returns.
        Surface.ApplyTheme(theme);
        UpdateOverlays();
        RequestRender();
    }

    /// <summary>Moves the window to the annotation's onset and marks it as the selected one.</summary>
    public NavigationCommandResult GoToAnnotation(AnnotationOverlay annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        // The window may already be in place; the marking below still happens in that case.
        var result = _annotationNavigation.GoToAnnotation(Document.State, annotation);
        // User annotations number their own list, so only recording annotations are marked.
        Surface.SetAnnotationPresentation(AnnotationOverlayPresentation.Default with
        {
            SelectedSourceIndex = annotation.IsUserAnnotation ? null : annotation.SourceIndex
        });
        // Only a real window change triggers redraw and the navigation event.
        if (result.Changed)
        {
            OnNavigationChanged();
        }

        return result;
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancelling first stops the annotation load before the coordinator goes away.
        _lifetime.Cancel();
        _coordinator.Dispose();
        // The annotations and the preferences service are shared, so their handlers must be
        // removed or they keep calling into this view.
        Annotations.Changed -= OnAnnotationsChanged;
        _preferences.Changed -= OnPreferencesChanged;
        // Ends any drag or gesture the overview or surface still holds.
        Overview.CancelInteraction();
        Surface.CancelPan();
        Surface.CancelMeasurementGesture();
        Surface.CancelRegionAdjustment();
    }

    void IWaveformRenderSink.ShowPreparing(WaveformRenderRequest request)
    {
        // The message appears only while nothing is drawn, so redrawing existing rows does not
        // flash it.
        if (_rows.Count == 0)
        {
            ShowMessage("Reading the waveform…");
        }
    }

    void IWaveformRenderSink.ApplySeries(WaveformRenderRequest request, IReadOnlyList<WaveformSeries> series)
    {
        // A render finishing after Dispose is ignored.
        if (_disposed)
        {
            return;
        }

        // Rows without series are dropped, so an empty _rows means no visible channel was drawn.
        _rows = request.Presentation.Project(series).Where(row => row.Series.Count > 0).ToArray();
        // A request without a window belongs to a recording with no viewable duration.
        if (request.Window is { } window)
        {
            Surface.SetPresentationRows(_rows, window.StartSeconds, window.EndSeconds);
            ShowMessage(_rows.Count == 0 ? "No visible channels. Show channels in the Channels pane." : null);
        }
        else
        {
            Surface.Clear();
            ShowMessage("This recording has no viewable duration.");
        }

        // New rows drop the overlays drawn on the old ones.
        UpdateOverlays();
        // New rows can change the ranges the amplitude-scale dialog offers.
        AmplitudeScaleContextChanged?.Invoke(this, EventArgs.Empty);
    }

    void IWaveformRenderSink.ShowFailure(WaveformRenderRequest request, Exception error)
    {
        // The failure shows both on the surface and in the status bar, the latter named by
        // document.
        ShowMessage($"The waveform could not be read: {error.Message}");
        Report(WorkspaceStatus.Warning($"{Document.DisplayName}: the waveform could not be read. {error.Message}"));
    }

    private void HookSurface()
    {
        // The point budget depends on the surface width, so a resize requests a new render.
        Surface.SizeChanged += (_, _) => RequestRender();
        Surface.PanStarted += (_, e) => _navigation.BeginDrag(Document.State, Document.Id, e.PointerFraction);
        Surface.PanUpdated += (_, e) =>
        {
            // UpdateDrag returns true only when the window moved.
            if (_navigation.UpdateDrag(Document.State, Document.Id, e.PointerFraction))
            {
                OnNavigationChanged();
            }
        };
        Surface.PanFinished += (_, _) => _navigation.EndDrag();
        Surface.WheelZoomRequested += OnSurfaceWheelZoom;
        Surface.ChannelActivationRequested += (_, e) => ChannelActivationRequested?.Invoke(
            this, new DocumentChannelActivationEventArgs(Document.Id, e.SourceChannelIndex, e.RowId, e.MemberId));
        // Fitting from the surface reports only failures; success is seen in the redraw.
        Surface.FitVisibleAmplitudeRequested += (_, e) =>
            ReportFailure(ApplyScale(PresentationAmplitudeScaleCommands.FitVisible(Document, e.RowId)));
        // Each gesture goes through the router; Route reports a rejection and always redraws the
        // overlays.
        Surface.MeasurementPointRequested += (_, e) => Route(_gestures.RoutePoint(Document, e));
        Surface.MeasurementRegionStarted += (_, e) => Route(_gestures.BeginRegion(Document, e.TimeSeconds));
        Surface.MeasurementRegionUpdated += (_, e) => Route(_gestures.UpdateRegion(Document, e.TimeSeconds));
        Surface.MeasurementRegionCompleted += (_, e) => Route(_gestures.CompleteRegion(Document, e.TimeSeconds));
        Surface.MeasurementGestureCancelled += (_, _) => Route(_gestures.CancelRegion());
        Surface.RegionAdjustmentStarted += (_, e) =>
        {
            // An adjustment starts only when a region is selected; TryBegin may still refuse it.
            if (Document.State.SelectedRegion is { } region)
            {
                _regionAdjustment.TryBegin(region, e.Part);
            }
        };
        Surface.RegionAdjustmentUpdated += (_, e) =>
        {
            if (_regionAdjustment.Original is { } original)
            {
                // Each update starts from the region as it was at drag start, snapping to the
                // active channel's samples unless snapping is turned off for this move.
                var adjusted = RegionAdjustment.Adjust(
                    original, _regionAdjustment.Part, e.CandidateSeconds, RegionSnapMode.ActiveChannelSamples,
                    RegionContext(), e.TemporarilyDisableSnapping);
                // When TryUpdate refuses the adjusted region, the state keeps its previous one.
                if (_regionAdjustment.TryUpdate(adjusted))
                {
                    ReplaceRegion(adjusted);
                }
            }
        };
        // Complete and Cancel both hand back a region to store; ReplaceRegion skips a null one.
        Surface.RegionAdjustmentCompleted += (_, _) => ReplaceRegion(_regionAdjustment.Complete());
        Surface.RegionAdjustmentCancelled += (_, _) => ReplaceRegion(_regionAdjustment.Cancel());
        // A label gutter dragged on the surface becomes the saved preference of every view.
        Surface.DisplayPreferencesChanged += (_, e) => _preferences.Set(e.Preferences);
    }

    private void HookOverview()
    {
        Overview.TrackClicked += (_, e) =>
        {
            // Click returns true only when the window moved.
            if (_overview.Click(Document.State, e.Normalized))
            {
                OnNavigationChanged();
            }
        };
        Overview.SelectionDragStarted += (_, e) => _overview.BeginDrag(Document.State, Document.Id, e.Normalized);
        Overview.SelectionDragUpdated += (_, e) =>
        {
            if (_overview.UpdateDrag(Document.State, Document.Id, e.Normalized))
            {
                OnNavigationChanged();
            }
        };
        Overview.SelectionDragFinished += (_, _) => _overview.EndDrag();
        // Wheeling over the overview zooms time around the recording position under the pointer.
        Overview.WheelZoomRequested += (_, e) =>
        {
            if (_navigation.WheelAtRecordingFraction(Document.State, e.RecordingNormalized, e.Notches))
            {
                OnNavigationChanged();
            }
        };
    }

    /// <summary>
    /// Worked case: with wheel-zoom mode off and WheelControlsAmplitude true, a plain wheel gives
    /// true != false, so amplitude; with Control held it gives true != true, so time.
    /// </summary>
    private void OnSurfaceWheelZoom(object? sender, WaveformWheelZoomEventArgs e)
    {
        // Control asks for the other axis. The plain wheel changes amplitude while the session's
        // wheel-zoom mode is on, and otherwise as the saved preference says.
        var amplitude = _wheelZoom.Mode == AmplitudeWheelZoomMode.On
            ? AmplitudeWheelZoomRouting.UsesAmplitude(_wheelZoom.Mode, e.ControlPressed)
            : _preferences.Current.WheelControlsAmplitude != e.ControlPressed;
        if (!amplitude)
        {
            // Time zoom goes around the pointer's fraction of the window.
            if (_navigation.Wheel(Document.State, e.PointerFraction, e.Notches))
            {
                OnNavigationChanged();
            }

            return;
        }

        // When the wheeled row is not among the drawn rows, nothing changes.
        if (_rows.FirstOrDefault(row => row.Presentation.Id == e.RowId) is { } target)
        {
            ReportFailure(ApplyScale(PresentationAmplitudeScaleCommands.ZoomAt(
                Document, e.RowId, WaveformPresentationRangeResolver.Resolve(target), e.PointerAmplitude, e.Notches)));
        }
    }

    private void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held the key arrives as System and the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var shortcut = NavigationShortcuts.Map(key, Keyboard.Modifiers);
        // Checked before the suppression rules, so the shortcut works even from a text box.
        if (shortcut == NavigationShortcut.FocusExactTime)
        {
            GoToTimeBox.Focus();
            GoToTimeBox.SelectAll();
            e.Handled = true;
            return;
        }

        if (shortcut == NavigationShortcut.None)
        {
            // Escape drops a measurement draft; the region thumbs still see it to end their drag.
            if (key == Key.Escape && e.OriginalSource is not TextBoxBase)
            {
                Surface.CancelMeasurementGesture();
                Document.State.Measurements.Cancel();
                AfterMeasurementChange();
            }

            return;
        }

        // Text boxes and the surface's thumbs use the arrow keys themselves.
        if (e.OriginalSource is Thumb
            || NavigationShortcuts.ShouldSuppress(shortcut, e.OriginalSource is TextBoxBase))
        {
            return;
        }

        // Execute returns true only when the state changed.
        if (_shortcuts.Execute(shortcut, Document.State, _commands))
        {
            OnNavigationChanged();
        }

        // Handled even when nothing changed, so the shortcut key goes no further.
        e.Handled = true;
    }

    private void GoToTimeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The text is parsed by the command controller; the result carries the message and
            // whether the window changed.
            var result = _commands.GoToTimestamp(Document.State, GoToTimeBox.Text);
            Report(result.Success ? WorkspaceStatus.Info(result.Message) : WorkspaceStatus.Warning(result.Message));
            if (result.Changed)
            {
                OnNavigationChanged();
            }

            // Focus leaves the box only on success, so a bad entry stays for correction.
            if (result.Success)
            {
                Surface.Focus();
            }

            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape discards the text and returns focus without navigating.
            GoToTimeBox.Clear();
            Surface.Focus();
            e.Handled = true;
        }
    }

    private void AnnotationTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitAnnotation();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseAnnotationEntry();
            e.Handled = true;
        }
    }

    private void AddAnnotation_Click(object sender, RoutedEventArgs e) => CommitAnnotation();

    private void CancelAnnotation_Click(object sender, RoutedEventArgs e) => CloseAnnotationEntry();

    private void CommitAnnotation()
    {
        // Only an open entry has a region; otherwise Enter or Add does nothing.
        if (_annotationRegion is not { } region)
        {
            return;
        }

        // A change of revision is the sign that the annotation was added.
        var revision = Annotations.UserAnnotations.Revision;
        Report(Annotations.AddForRegion(region, AnnotationTextBox.Text));
        // A rejected text keeps the entry open for correction; an added annotation closes it,
        // saved or not.
        if (Annotations.UserAnnotations.Revision != revision)
        {
            CloseAnnotationEntry();
        }
    }

    private void CloseAnnotationEntry()
    {
        // Clearing the region makes a later commit a no-op until the entry opens again.
        _annotationRegion = null;
        AnnotationEntryPanel.Visibility = Visibility.Collapsed;
        Surface.Focus();
    }

    private async Task LoadAnnotationsAsync()
    {
        try
        {
            // The load is cancelled through _lifetime when the view is disposed.
            var status = await Annotations.LoadAsync(_lifetime.Token);
            // A status that arrives after Dispose is not reported.
            if (status is not null && !_disposed)
            {
                Report(status);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnAnnotationsChanged(object? sender, EventArgs e)
    {
        // The overview gets every onset, while UpdateOverlays gives the surface only those in the
        // window.
        Overview.SetAnnotationOnsets(Annotations.Overlays.Select(overlay => overlay.OnsetSeconds).ToArray());
        UpdateOverlays();
    }

    private void OnPreferencesChanged(object? sender, EventArgs e) => ApplyDisplayPreferences();

    private void ApplyDisplayPreferences()
    {
        // Also sets the time axis, since its display mode comes from the preferences.
        Surface.SetDisplayPreferences(_preferences.Current);
        ApplyTimeAxis();
    }

    /// <summary>
    /// Built from the document and the preferred time display mode; SyncActiveChannelPresentation
    /// rebuilds it because the sample axis follows the active channel.
    /// </summary>
    private void ApplyTimeAxis() =>
        Surface.SetTimeAxis(RecordingTimeAxisFactory.Create(Document, _preferences.Current.DefaultTimeDisplayMode));

    private WaveformPresentationSeriesRow? ActiveRow()
    {
        var presentations = Document.State.Presentations;
        // The active row id is mapped to its top-level id, and the matching drawn row is returned;
        // null when either step fails.
        return presentations.ActiveRowId is { } active && presentations.GetTopLevelId(active) is { } top
            ? _rows.FirstOrDefault(row => row.Presentation.Id == top)
            : null;
    }

    private ScaleUpdateResult ApplyScale(ScaleUpdateResult result)
    {
        // Redraws only when the scale actually changed; failures return unchanged.
        if (result.Changed)
        {
            RequestRender();
        }

        return result;
    }

    private void ReportFailure(ScaleUpdateResult result)
    {
        // A failure without its own error text gets a generic one.
        if (!result.Success)
        {
            Report(WorkspaceStatus.Warning(result.Error ?? "The amplitude scale could not be changed."));
        }
    }

    private void Route(MeasurementRouteResult result)
    {
        // Only a rejection that carries a message is reported.
        if (result.IsRejected && result.Message is { } message)
        {
            Report(WorkspaceStatus.Warning(message));
        }

        // Redraws after every route, rejected or not.
        AfterMeasurementChange();
    }

    private RegionAdjustmentContext RegionContext()
    {
        var active = Document.State.Channels.ActiveChannelIndex;
        // With no active channel the sample rate passed is null.
        return RegionAdjustmentContext.Create(
            Document.State.RecordingDurationSeconds,
            active is { } index ? Document.Channels[index].SampleRate : null);
    }

    private void ReplaceRegion(SelectedTimeRegion? region)
    {
        // An edge dragged onto the other would empty the region; the session keeps the last valid one.
        if (region is not null)
        {
            // A null region leaves the stored one untouched.
            Document.State.Measurements.ReplaceCompletedRegion(region);
        }

        AfterMeasurementChange();
    }

    private void AfterMeasurementChange()
    {
        // Overlays and the overview region are refreshed on every call; the event fires only on a
        // revision change.
        UpdateOverlays();
        UpdateOverviewRegion();
        var revision = Document.State.Measurements.Revision;
        if (revision != _measurementRevision)
        {
            _measurementRevision = revision;
            MeasurementSnapshotChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnNavigationChanged()
    {
        // The render is requested first so the asynchronous read starts before the cheaper
        // overview and overlay updates.
        RequestRender();
        UpdateOverview();
        UpdateOverlays();
        NavigationChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateOverlays()
    {
        var state = Document.State;
        // Without a window there is nothing to place overlays on, so the old ones stay as they
        // are.
        if (state.Window is not { } window)
        {
            return;
        }

        // Only the annotations inside the current window are given to the surface.
        Surface.SetAnnotations(AnnotationOverlayMapper.VisibleOverlays(Annotations.Overlays, window.StartSeconds, window.EndSeconds));
        // The selected region is drawn as the measurement span, with its handles; the interaction
        // overlay adds only the cursor.
        Surface.SetInteractionOverlays(InteractionOverlayMapper.Map(
            Document.Id, state.Cursor, null, state.RecordingDurationSeconds, window));
        Surface.SetMeasurementOverlays(MeasurementOverlayMapper.Map(Document.Id, state.Measurements.Snapshot, window));
    }

    private void UpdateOverview()
    {
        var state = Document.State;
        // Without a window the overview shows its empty model.
        Overview.Model = state.Window is { } window
            ? new TimelineOverview(state.RecordingDurationSeconds, window.StartSeconds, window.EndSeconds)
            : TimelineOverview.Empty;
    }

    private void UpdateOverviewRegion()
    {
        var state = Document.State;
        // The overview region is computed against the whole recording duration.
        Overview.SetSelectedRegion(state.SelectedRegion is { } region
            ? OverviewSelectedRegion.Create(region.Start.Seconds, region.End.Seconds, state.RecordingDurationSeconds)
            : OverviewSelectedRegion.Empty);
    }

    private void ShowMessage(string? message)
    {
        // A null message clears and hides the text.
        SurfaceMessage.Text = message ?? string.Empty;
        SurfaceMessage.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Every status goes out through StatusReported; the view shows none itself.
    /// </summary>
    private void Report(WorkspaceStatus status) => StatusReported?.Invoke(this, status);
}
