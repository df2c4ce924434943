using System.Windows.Input;
using EDFStudio.App.Workbench;
using EDFStudio.Core.Scale;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Owns application command availability and execution decisions. The shell supplies only its
/// existing open and reset operations, keeping the workspace and document lifecycle behaviour
/// unchanged while enabling focused command tests without a window.
/// </summary>
public sealed class WorkbenchCommandModel : IDisposable
{
    private readonly RecordingWorkspace _workspace;
    private readonly ActiveDocumentContext _activeContext;
    private readonly WorkbenchToolPaneController _toolPanes;
    private readonly IWorkbenchHost _host;
    /// <summary>
    /// How the Waveform tool answers a wheel notch. Session-lived policy owned by this model so
    /// the tool ribbon's three-way choice and the Settings entry read one value; the two
    /// commands and the tool share it, keeping the vocabulary to one level.
    /// </summary>
    private readonly AmplitudeWheelZoomSession _amplitudeWheelZoom;
    private readonly Action _openRecording;
    private readonly Action _resetWorkspace;
    /// <summary>
    /// Owns the transient presentation for Waveform focus mode and restores the host even when
    /// reset or shell disposal discards the preference without an ordinary activation callback.
    /// </summary>
    private readonly WorkbenchFocusModeController _focusMode;
    private IRecordingDocumentView? _observedView;
    private bool _disposed;

    /// <summary>
    /// Every dependency except the two optional ones is required and fails fast on null. The model
    /// subscribes to all of their events, and Dispose detaches those handlers.
    /// </summary>
    public WorkbenchCommandModel(
        RecordingWorkspace workspace,
        ActiveDocumentContext activeContext,
        WorkbenchToolPaneController toolPanes,
        IWorkbenchHost host,
        Action openRecording,
        Action resetWorkspace,
        AmplitudeWheelZoomSession? amplitudeWheelZoom = null,
        WorkbenchFocusModeController? focusMode = null)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _activeContext = activeContext ?? throw new ArgumentNullException(nameof(activeContext));
        _toolPanes = toolPanes ?? throw new ArgumentNullException(nameof(toolPanes));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _openRecording = openRecording ?? throw new ArgumentNullException(nameof(openRecording));
        _resetWorkspace = resetWorkspace ?? throw new ArgumentNullException(nameof(resetWorkspace));
        // With no session supplied, this model owns a fresh one that starts Off. Wheel zoom is
        // then opt-in for the session.
        _amplitudeWheelZoom = amplitudeWheelZoom ?? new AmplitudeWheelZoomSession(AmplitudeWheelZoomMode.Off);
        // The fallback focus controller is built on the same host, so presentation changes land on
        // the window this model observes.
        _focusMode = focusMode ?? new WorkbenchFocusModeController(host);

        // Any change in the document set or the active document can change several Can* answers,
        // so each one raises Changed for requery.
        _workspace.DocumentOpened += OnStateChanged;
        _workspace.DocumentClosed += OnStateChanged;
        _workspace.ActiveDocumentChanged += OnStateChanged;
        _activeContext.ActiveChanged += OnActiveChanged;
        // Hidden and Activated together cover both directions of a pane's visibility. The
        // Is*Visible properties read the host live, so only a notification is needed.
        _host.ToolPaneHidden += OnToolPaneVisibilityChanged;
        _host.ToolPaneActivated += OnToolPaneVisibilityChanged;
        _amplitudeWheelZoom.Changed += OnAmplitudeWheelZoomModeChanged;
        // This runs last so the view that is already active at construction is observed. Otherwise
        // its tool and scale events would be missed until the first ActiveChanged.
        ObserveActiveView();
    }

    public event EventHandler? Changed;

    public void OpenRecording() => _openRecording();

    /// <summary>
    /// Closing requires an active document. Close All only needs any open document, so the two can
    /// differ when documents are open but none is active.
    /// </summary>
    public bool CanCloseActiveRecording => _workspace.ActiveDocument is not null;

    public void CloseActiveRecording()
    {
        // Does nothing when no recording is active, matching CanCloseActiveRecording being false.
        if (_workspace.ActiveDocument is { } document)
        {
            _workspace.CloseDocument(document.Id);
        }
    }

    public bool CanCloseAllRecordings => _workspace.DocumentCount > 0;

    public void CloseAllRecordings() => _workspace.CloseAllDocuments();

    public void ShowChannels() => _toolPanes.ShowChannels();

    public void ShowRecordingInformation() => _toolPanes.ShowRecordingInformation();

    public void ShowMeasurements() => _toolPanes.ShowMeasurements();

    /// <summary>
    /// Answers "Which bands carry this signal's energy?" through an ordinary tool pane: explicit
    /// activation always shows and focuses Frequency Analysis rather than toggling a pane closed.
    /// </summary>
    public void ShowFrequencyAnalysis() => _toolPanes.ShowFrequencyAnalysis();

    /// <summary>
    /// Toggles read the host's live visibility. A pane closed by hand is therefore reopened, not
    /// hidden again.
    /// </summary>
    public void ToggleChannels()
        => TogglePane(WorkbenchToolPane.Channels.ItemId, IsChannelsVisible, ShowChannels);

    public void ToggleRecordingInformation()
        => TogglePane(WorkbenchToolPane.RecordingInformation.ItemId, IsRecordingInformationVisible, ShowRecordingInformation);

    public void ToggleMeasurements()
        => TogglePane(WorkbenchToolPane.Measurements.ItemId, IsMeasurementsVisible, ShowMeasurements);

    public void ToggleFrequencyAnalysis()
        => TogglePane(WorkbenchToolPane.FrequencyAnalysis.ItemId, IsFrequencyAnalysisVisible, ShowFrequencyAnalysis);

    /// <summary>
    /// Hiding goes through the host by id, but showing uses the pane's own Show method. That method
    /// both shows and focuses, so a toggle that reveals a pane also activates it.
    /// </summary>
    private void TogglePane(WorkbenchItemId id, bool currentlyVisible, Action show)
    {
        if (currentlyVisible)
        {
            _host.HideToolPane(id);
        }
        else
        {
            show();
        }
    }

    /// <summary>
    /// Whether the Annotations pane is visible. Computed from the host's visibility, not a cached
    /// field, so a pane closed by hand is reported as hidden.
    /// </summary>
    public bool IsAnnotationsPanelVisible => _host.IsToolPaneVisible(WorkbenchToolPane.Annotations.ItemId);

    /// <summary>
    /// Always available. The pane can be shown or hidden whether or not a recording is open.
    /// </summary>
    public bool CanToggleAnnotationsPanel => true;

    public void ToggleAnnotationsPanel()
        => TogglePane(WorkbenchToolPane.Annotations.ItemId, IsAnnotationsPanelVisible, _toolPanes.ShowAnnotations);

    /// <summary>
    /// Reflects the transient presentation so the Waveform ribbon can advertise only the restore
    /// action that the active session can honour. This deliberately remains independent of
    /// <see cref="ActiveTool"/>.
    /// </summary>
    public bool IsWaveformFocusModeEnabled => _focusMode.IsEnabled;

    /// <summary>
    /// The focus controller is not subscribed here. Changed is raised explicitly so the ribbon's
    /// restore action and the F11 state refresh.
    /// </summary>
    public void ToggleWaveformFocusMode()
    {
        _focusMode.Toggle();
        RaiseChanged();
    }

    /// <summary>
    /// Forces the mode off rather than toggling, so restoring when already off leaves it off.
    /// </summary>
    public void RestoreWaveformFocusMode()
    {
        _focusMode.SetEnabled(false);
        RaiseChanged();
    }

    /// <summary>
    /// Changed is raised after the shell callback so bindings read the post-reset layout.
    /// </summary>
    public void ResetWorkspace()
    {
        // Reset is a discard action rather than a toggle: focus mode is discarded before the
        // shell returns the docks and documents to the first-run layout.
        _focusMode.Discard();
        _resetWorkspace();
        RaiseChanged();
    }

    public bool IsChannelsVisible
        => _host.IsToolPaneVisible(WorkbenchToolPane.Channels.ItemId);

    public bool IsRecordingInformationVisible
        => _host.IsToolPaneVisible(WorkbenchToolPane.RecordingInformation.ItemId);

    public bool IsMeasurementsVisible
        => _host.IsToolPaneVisible(WorkbenchToolPane.Measurements.ItemId);

    public bool IsFrequencyAnalysisVisible
        => _host.IsToolPaneVisible(WorkbenchToolPane.FrequencyAnalysis.ItemId);

    /// <summary>
    /// The opened recordings reviewers can switch between. The Document tab strip remains the
    /// visual switcher; this set powers the keyboard Next/Previous commands.
    /// </summary>
    public IReadOnlyList<RecordingDocument> OpenDocuments => _workspace.OpenedDocuments;

    public RecordingDocument? ActiveDocument => _workspace.ActiveDocument;

    /// <summary>
    /// False when no document is active, because the null-conditional comparison yields null.
    /// </summary>
    public bool IsActiveDocument(RecordingDocumentId id) => _workspace.ActiveDocument?.Id.Equals(id) == true;

    /// <summary>
    /// Ids of documents that are no longer open are ignored rather than passed to the workspace.
    /// </summary>
    public void ActivateDocument(RecordingDocumentId id)
    {
        if (_workspace.IsDocumentOpen(id))
        {
            _workspace.SetActiveDocument(id);
        }
    }

    /// <summary>
    /// Next and Previous are meaningful only with more than one opened recording. The guard is
    /// command state, not an exceptional workspace operation.
    /// </summary>
    public bool CanSwitchDocuments => _workspace.DocumentCount > 1;

    public void ActivateNextDocument() => ActivateRelativeDocument(1);

    public void ActivatePreviousDocument() => ActivateRelativeDocument(-1);

    /// <summary>
    /// Cycles through the opened order with wrap-around in both directions.
    /// </summary>
    private void ActivateRelativeDocument(int offset)
    {
        IReadOnlyList<RecordingDocument> documents = _workspace.OpenedDocuments;
        // With zero or one document there is nowhere to move. This mirrors CanSwitchDocuments and
        // guards direct calls.
        if (documents.Count <= 1)
        {
            return;
        }

        int currentIndex = _workspace.ActiveDocument is { } active
            ? IndexOf(documents, active.Id)
            : -1;
        // With no active document, or one missing from the list, the first document is the
        // reference. Next then lands on index 1, and Previous on the last.
        if (currentIndex < 0)
        {
            currentIndex = 0;
        }

        int count = documents.Count;
        // The C# remainder keeps the sign of the left operand, so the count is added before the
        // second modulo. With 3 documents at index 0 and offset -1: (-1 % 3) = -1, then (-1 + 3) %
        // 3 = 2, the last document. At index 2 with offset +1: 3 % 3 = 0.
        int nextIndex = ((currentIndex + offset) % count + count) % count;
        _workspace.SetActiveDocument(documents[nextIndex].Id);
    }

    /// <summary>
    /// Linear search by id equality. Returns -1 when the id is absent, which the caller treats as
    /// index 0.
    /// </summary>
    private static int IndexOf(IReadOnlyList<RecordingDocument> documents, RecordingDocumentId id)
    {
        for (int i = 0; i < documents.Count; i++)
        {
            if (documents[i].Id.Equals(id))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Tools need an active view whose document has a viewable duration. An open recording with
    /// nothing to display leaves them disabled.
    /// </summary>
    public bool CanUseTools
    {
        get
        {
            IRecordingDocumentView? view = _activeContext.ActiveView;
            return view is not null && view.Document.State.HasViewableDuration;
        }
    }

    /// <summary>
    /// Reports Navigate when no view is active, so the ribbon always shows one tool selected.
    /// </summary>
    public InteractionTool ActiveTool => _activeContext.ActiveView?.CurrentTool
        ?? InteractionTool.Navigate;

    /// <summary>
    /// Does nothing without an active view. Selecting a tool is never queued for a later view.
    /// </summary>
    public void SelectTool(InteractionTool tool)
        => _activeContext.ActiveView?.ActivateInteractionTool(tool);

    /// <summary>
    /// Without an active view, both amplitude guards answer false rather than throwing.
    /// </summary>
    public bool CanAdjustAmplitudeScale => _activeContext.ActiveView?.CanAdjustAmplitudeScale ?? false;

    public bool CanFitAllVisibleAmplitudeScales => _activeContext.ActiveView?.CanFitAllVisibleAmplitudeScales ?? false;

    /// <summary>
    /// With no active view, a failed result with a user-facing message replaces a null. Callers can
    /// show the message directly.
    /// </summary>
    public ScaleUpdateResult AdjustAmplitudeScale(VerticalAmplitudeScaleCommand command)
        => _activeContext.ActiveView?.ExecuteAmplitudeScale(command)
            ?? ScaleUpdateResult.Fail("Select a visible ordinary channel or composite chart first.");

    public ScaleUpdateResult FitAllVisibleAmplitudeScales()
        => _activeContext.ActiveView?.FitAllVisibleAmplitudeScales()
            ?? ScaleUpdateResult.Fail("Open a recording with at least one visible ordinary chart first.");

    /// <summary>
    /// The policy the wheel gesture answers under; the tool ribbon's three-way choice and the
    /// Settings entry both read it. Off unless <see cref="SelectAmplitudeWheelZoomMode"/> set
    /// otherwise for this session.
    /// </summary>
    public AmplitudeWheelZoomMode CurrentAmplitudeWheelZoomMode => _amplitudeWheelZoom.Mode;

    /// <summary>
    /// Bound by the tool ribbon's <see cref="AmplitudeWheelZoomMode.On"/> choice.
    /// </summary>
    public bool IsAmplitudeWheelZoomOn => CurrentAmplitudeWheelZoomMode == AmplitudeWheelZoomMode.On;

    /// <summary>
    /// Bound by the tool ribbon's <see cref="AmplitudeWheelZoomMode.Off"/> choice: plain
    /// scrolling resumes.
    /// </summary>
    public bool IsAmplitudeWheelZoomOff => CurrentAmplitudeWheelZoomMode == AmplitudeWheelZoomMode.Off;

    /// <summary>
    /// Select reports whether the mode moved. When it did not, Changed is raised here so
    /// re-choosing the same option still refreshes the bindings that react to it.
    /// </summary>
    public void SelectAmplitudeWheelZoomMode(AmplitudeWheelZoomMode mode)
    {
        if (!_amplitudeWheelZoom.Select(mode))
        {
            // No movement, but this is still the user restating a setting — re-raise,
            // matching the container's "same value is still a user action" behaviour.
            RaiseChanged();
        }
    }

    /// <summary>
    /// Region commands reflect live availability through the typed active waveform context. The
    /// selection's value and provisional state remain owned by the composite chart, not by this
    /// structural command model.
    /// </summary>
    public bool CanUseCompletedRegion => _activeContext.ActiveView?.CanUseCompletedRegion ?? false;

    /// <summary>
    /// Region actions do nothing without an active view. Availability is reported by
    /// CanUseCompletedRegion, not checked again here.
    /// </summary>
    public void ZoomToSelectedRegion() => _activeContext.ActiveView?.ZoomToCompletedRegion();

    public void AddAnnotationForSelectedRegion() => _activeContext.ActiveView?.AddAnnotationForCompletedRegion();

    public void ExportSelectedRegion() => _activeContext.ActiveView?.ExportCompletedRegion();

    public void ClearSelectedRegion() => _activeContext.ActiveView?.ClearCompletedRegion();

    private void OnStateChanged(object? sender, RecordingDocumentEventArgs e) => RaiseChanged();

    private void OnToolPaneVisibilityChanged(object? sender, WorkbenchItemId e) => RaiseChanged();

    /// <summary>
    /// The observed view must be swapped before Changed is raised. Otherwise listeners would query
    /// state while the handlers are still attached to the previous view.
    /// </summary>
    private void OnActiveChanged(object? sender, EventArgs e)
    {
        ObserveActiveView();
        RaiseChanged();
    }

    private void OnActiveViewToolChanged(object? sender, EventArgs e) => RaiseChanged();

    private void OnAmplitudeScaleContextChanged(object? sender, EventArgs e) => RaiseChanged();

    private void OnAmplitudeWheelZoomModeChanged(object? sender, EventArgs e) => RaiseChanged();

    /// <summary>
    /// A freshly resolved waveform measurement changes whether there is anything worth
    /// copying, so the Edit commands re-evaluate on this event exactly as they do on the
    /// tool and amplitude-scale changes.
    /// </summary>
    private void OnMeasurementSnapshotChanged(object? sender, EventArgs e) => RaiseChanged();

    private void OnActiveViewAnnotationsVisibilityChanged(object? sender, EventArgs e) => RaiseChanged();

    /// <summary>
    /// Detaching from the previous view first keeps a replaced view from raising Changed, and it
    /// prevents double subscription when the same view becomes active again.
    /// </summary>
    private void ObserveActiveView()
    {
        if (_observedView is not null)
        {
            _observedView.InteractionToolChanged -= OnActiveViewToolChanged;
            _observedView.AmplitudeScaleContextChanged -= OnAmplitudeScaleContextChanged;
            _observedView.MeasurementSnapshotChanged -= OnMeasurementSnapshotChanged;
        }

        // A null active view leaves nothing observed. The next ActiveChanged attaches again.
        _observedView = _activeContext.ActiveView;
        if (_observedView is not null)
        {
            _observedView.InteractionToolChanged += OnActiveViewToolChanged;
            _observedView.AmplitudeScaleContextChanged += OnAmplitudeScaleContextChanged;
            _observedView.MeasurementSnapshotChanged += OnMeasurementSnapshotChanged;
        }
    }

    /// <summary>
    /// Handlers run synchronously on the raising thread. Every state change funnels through this
    /// one event.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Idempotent. A second call returns at once, so handlers are never removed twice.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before detaching, so a re-entrant Dispose from a handler exits early.
        _disposed = true;
        _workspace.DocumentOpened -= OnStateChanged;
        _workspace.DocumentClosed -= OnStateChanged;
        _workspace.ActiveDocumentChanged -= OnStateChanged;
        _activeContext.ActiveChanged -= OnActiveChanged;
        _host.ToolPaneHidden -= OnToolPaneVisibilityChanged;
        _host.ToolPaneActivated -= OnToolPaneVisibilityChanged;
        _amplitudeWheelZoom.Changed -= OnAmplitudeWheelZoomModeChanged;
        // Clearing the observed view after detaching it drops the reference to the last active
        // view.
        if (_observedView is not null)
        {
            _observedView.InteractionToolChanged -= OnActiveViewToolChanged;
            _observedView.AmplitudeScaleContextChanged -= OnAmplitudeScaleContextChanged;
            _observedView.MeasurementSnapshotChanged -= OnMeasurementSnapshotChanged;
            _observedView = null;
        }
    }
}

/// <summary>
/// Central routed UI commands. Keyboard shortcuts are resolved through these command objects rather
/// than a separate key-event path, allowing focus-mode dialogues to inherit filtered availability
/// without bypassing command-level guards.
/// </summary>
public static class WorkbenchCommands
{
    /// <summary>
    /// Gestures are copied into the collection WPF expects. Commands without shortcuts get an empty
    /// collection and remain menu-only.
    /// </summary>
    private static System.Windows.Input.RoutedUICommand Create(
        string text,
        string name,
        params System.Windows.Input.InputGesture[] gestures)
    {
        var input = new System.Windows.Input.InputGestureCollection();
        foreach (System.Windows.Input.InputGesture gesture in gestures)
        {
            input.Add(gesture);
        }

        // The owner type is this class, so each name must be unique within it. Every entry passes
        // nameof of its field.
        return new System.Windows.Input.RoutedUICommand(text, name, typeof(WorkbenchCommands), input);
    }

    /// <summary>
    /// Ctrl+O opens a recording, and adding Shift opens a project. The same Shift pairing is used
    /// for Save and Save As.
    /// </summary>
    public static readonly System.Windows.Input.RoutedUICommand OpenRecording =
        Create("Open Recording…", nameof(OpenRecording), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.O, System.Windows.Input.ModifierKeys.Control));
    public static readonly System.Windows.Input.RoutedUICommand OpenProject =
        Create("Open Project", nameof(OpenProject), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.O, System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift));
    public static readonly System.Windows.Input.RoutedUICommand LocateMissingRecording =
        Create("Locate Missing Recording…", nameof(LocateMissingRecording));
    public static readonly System.Windows.Input.RoutedUICommand LocateMissingRecordingsFolder =
        Create("Locate Missing Recordings in Folder…", nameof(LocateMissingRecordingsFolder));
    public static readonly System.Windows.Input.RoutedUICommand SaveProject =
        Create("Save Project", nameof(SaveProject), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.S, System.Windows.Input.ModifierKeys.Control));
    public static readonly System.Windows.Input.RoutedUICommand SaveProjectAs =
        Create("Save Project As", nameof(SaveProjectAs), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.S, System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift));
    /// <summary>
    /// Ctrl+W closes only the active recording. Closing all has no shortcut.
    /// </summary>
    public static readonly System.Windows.Input.RoutedUICommand CloseActiveRecording =
        Create("Close Active Recording", nameof(CloseActiveRecording), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.W, System.Windows.Input.ModifierKeys.Control));
    public static readonly System.Windows.Input.RoutedUICommand CloseAllRecordings =
        Create("Close All Recordings", nameof(CloseAllRecordings));
    public static readonly System.Windows.Input.RoutedUICommand ExportWaveformCsv =
        Create("Export Visible Waveform as CSV…", nameof(ExportWaveformCsv));
    public static readonly System.Windows.Input.RoutedUICommand ExportMetadataCsv =
        Create("Export Recording Metadata as CSV…", nameof(ExportMetadataCsv));
    public static readonly System.Windows.Input.RoutedUICommand ExportWaveformImage =
        Create("Export Visible Waveform as Image…", nameof(ExportWaveformImage));
    public static readonly System.Windows.Input.RoutedUICommand ExportMeasurementCsv =
        Create("Export Measurement Results as CSV…", nameof(ExportMeasurementCsv));
    public static readonly System.Windows.Input.RoutedUICommand GenerateReport =
        Create("Generate Recording Report…", nameof(GenerateReport));
    public static readonly System.Windows.Input.RoutedUICommand Exit =
        Create("Exit", nameof(Exit));

    /// <summary>
    /// Bound to the existing tool-pane open/create methods. These commands remain idempotent: a
    /// repeated View action focuses the same pane rather than toggling it closed.
    /// </summary>
    public static readonly System.Windows.Input.RoutedUICommand ShowChannels =
        Create("Channels", nameof(ShowChannels));
    /// <summary>
    /// Ctrl+Alt is the amplitude modifier shared by the pane and by the fit and zoom shortcuts
    /// below.
    /// </summary>
    public static readonly System.Windows.Input.RoutedUICommand ShowAmplitudeScale =
        Create("Amplitude Scale", nameof(ShowAmplitudeScale), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.A, System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt));
    public static readonly System.Windows.Input.RoutedUICommand ShowRecordingInformation =
        Create("Recording Information", nameof(ShowRecordingInformation));
    public static readonly System.Windows.Input.RoutedUICommand ShowMeasurements =
        Create("Measurements", nameof(ShowMeasurements));
    public static readonly System.Windows.Input.RoutedUICommand ShowFrequencyAnalysis =
        Create("Frequency Analysis", nameof(ShowFrequencyAnalysis));
    /// <summary>
    /// The Toggle* commands reuse the Show* display text. They differ only in behaviour, hiding a
    /// visible pane instead of refocusing it.
    /// </summary>
    public static readonly System.Windows.Input.RoutedUICommand ToggleChannels =
        Create("Channels", nameof(ToggleChannels));
    public static readonly System.Windows.Input.RoutedUICommand ToggleRecordingInformation =
        Create("Recording Information", nameof(ToggleRecordingInformation));
    public static readonly System.Windows.Input.RoutedUICommand ToggleMeasurements =
        Create("Measurements", nameof(ToggleMeasurements));
    public static readonly System.Windows.Input.RoutedUICommand ToggleFrequencyAnalysis =
        Create("Frequency Analysis", nameof(ToggleFrequencyAnalysis));
    public static readonly System.Windows.Input.RoutedUICommand ToggleAnnotationsPanel =
        Create("Annotations", nameof(ToggleAnnotationsPanel));
    /// <summary>
    /// Next and Previous have no gesture here. They depend on CanSwitchDocuments, which needs at
    /// least two open recordings.
    /// </summary>
    public static readonly System.Windows.Input.RoutedUICommand NextDocument =
        Create("Next Recording", nameof(NextDocument));
    public static readonly System.Windows.Input.RoutedUICommand PreviousDocument =
        Create("Previous Recording", nameof(PreviousDocument));
    public static readonly System.Windows.Input.RoutedUICommand SelectLightTheme =
        Create("Light Theme", nameof(SelectLightTheme));
    public static readonly System.Windows.Input.RoutedUICommand SelectDarkTheme =
        Create("Dark Theme", nameof(SelectDarkTheme));
    /// <summary>
    /// F11 toggles the Waveform ribbon's transient focus mode. The command is deliberately on the
    /// single command object and gesture so keyboard accelerators cannot bypass its guards.
    /// </summary>
    public static readonly System.Windows.Input.RoutedUICommand ToggleWaveformFocusMode =
        Create("Waveform Focus Mode", nameof(ToggleWaveformFocusMode), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.F11));
    public static readonly System.Windows.Input.RoutedUICommand ResetWorkspace =
        Create("Reset Workspace", nameof(ResetWorkspace));
    /// <summary>
    /// Has no gesture. It is invoked with a document id as the parameter, such as from a tab or
    /// list entry.
    /// </summary>
    public static readonly System.Windows.Input.RoutedUICommand ActivateDocument =
        Create("Activate Document", nameof(ActivateDocument));
    /// <summary>
    /// D1 to D4 are the top-row digit keys, so Ctrl+1 to Ctrl+4 pick tools in ribbon order. The
    /// numeric keypad is not bound.
    /// </summary>
    public static readonly System.Windows.Input.RoutedUICommand SelectNavigateTool =
        Create("Navigate", nameof(SelectNavigateTool), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.D1, System.Windows.Input.ModifierKeys.Control));
    public static readonly System.Windows.Input.RoutedUICommand SelectPointTool =
        Create("Point", nameof(SelectPointTool), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.D2, System.Windows.Input.ModifierKeys.Control));
    public static readonly System.Windows.Input.RoutedUICommand SelectTwoPointTool =
        Create("Two-point", nameof(SelectTwoPointTool), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.D3, System.Windows.Input.ModifierKeys.Control));
    public static readonly System.Windows.Input.RoutedUICommand SelectRegionTool =
        Create("Region", nameof(SelectRegionTool), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.D4, System.Windows.Input.ModifierKeys.Control));
    public static readonly System.Windows.Input.RoutedUICommand FitVisibleAmplitude =
        Create("Fit Visible Amplitude", nameof(FitVisibleAmplitude), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.D0, System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt));
    /// <summary>
    /// OemPlus and OemMinus are the main-keyboard keys. With Ctrl+Alt they step amplitude, and
    /// Ctrl+Alt+0 fits the selected chart.
    /// </summary>
    public static readonly System.Windows.Input.RoutedUICommand ZoomInAmplitude =
        Create("Zoom In Amplitude", nameof(ZoomInAmplitude), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.OemPlus, System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt));
    public static readonly System.Windows.Input.RoutedUICommand ZoomOutAmplitude =
        Create("Zoom Out Amplitude", nameof(ZoomOutAmplitude), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.OemMinus, System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt));
    /// <summary>
    /// Ctrl+Alt+F fits every visible chart, unlike Ctrl+Alt+0, which fits the selection only.
    /// </summary>
    public static readonly System.Windows.Input.RoutedUICommand FitAllVisibleAmplitudes =
        Create("Fit All Visible Amplitudes", nameof(FitAllVisibleAmplitudes), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.F, System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt));
    /// <summary>
    /// Enable and Disable are separate commands rather than one toggle, so each menu entry states
    /// its effect.
    /// </summary>
    public static readonly System.Windows.Input.RoutedUICommand EnableAmplitudeWheelZoom =
        Create("Enable Mouse-Wheel Amplitude Zoom", nameof(EnableAmplitudeWheelZoom));
    public static readonly System.Windows.Input.RoutedUICommand DisableAmplitudeWheelZoom =
        Create("Disable Mouse-Wheel Amplitude Zoom", nameof(DisableAmplitudeWheelZoom));
    public static readonly System.Windows.Input.RoutedUICommand ZoomToSelectedRegion =
        Create("Zoom to Selected Region", nameof(ZoomToSelectedRegion));
    public static readonly System.Windows.Input.RoutedUICommand AddAnnotationForSelectedRegion =
        Create("Add Annotation for Selected Region…", nameof(AddAnnotationForSelectedRegion));
    public static readonly System.Windows.Input.RoutedUICommand ExportSelectedRegion =
        Create("Export Selected Region as CSV…", nameof(ExportSelectedRegion));
    public static readonly System.Windows.Input.RoutedUICommand ClearSelectedRegion =
        Create("Clear Selected Region", nameof(ClearSelectedRegion));
    /// <summary>
    /// Ctrl+comma opens preferences.
    /// </summary>
    public static readonly System.Windows.Input.RoutedUICommand ShowDisplayPreferences =
        Create("Preferences…", nameof(ShowDisplayPreferences), new System.Windows.Input.KeyGesture(System.Windows.Input.Key.OemComma, System.Windows.Input.ModifierKeys.Control));
    public static readonly System.Windows.Input.RoutedUICommand ToggleExpandedToolRail =
        Create("Expanded Toolbar", nameof(ToggleExpandedToolRail));
    public static readonly System.Windows.Input.RoutedUICommand CheckForUpdates =
        Create("Check for Updates…", nameof(CheckForUpdates));
    public static readonly System.Windows.Input.RoutedUICommand ToggleAutomaticUpdateChecks =
        Create("Automatically Check for Updates", nameof(ToggleAutomaticUpdateChecks));
    public static readonly System.Windows.Input.RoutedUICommand About =
        Create("About EDF Workbench", nameof(About));
}
