using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using EDFStudio.App.Controls;
using EDFStudio.App.Export;
using EDFStudio.App.Measurements;
using EDFStudio.App.Projects;
using EDFStudio.App.Services;
using EDFStudio.App.Theming;
using EDFStudio.App.ViewModels;
using EDFStudio.App.Workbench;
using EDFStudio.Core.Analysis;
using EDFStudio.Core.Diagnostics;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;
using EDFStudio.Edf;

namespace EDFStudio.App.Shell;

/// <summary>
/// The workbench window and the program's composition root: it builds the workspace, the reader
/// sessions, the docking host with the five tool panes, the command model, theme, display
/// preferences, projects, exports and updates, and wires their events. The rules that need no
/// window live in the plain Shell classes (<see cref="RecordingOpener"/>,
/// <see cref="RecordingCloseCleanup"/>, <see cref="ProjectCommands"/>, <see cref="DocumentExports"/>,
/// <see cref="UpdateCommands"/>); this file keeps documents, views and panes in step.
/// </summary>
public partial class MainWindow : Window
{
    private const string ProductTitle = "EDF Workbench";
    private static readonly TimeSpan RecoveryInterval = TimeSpan.FromSeconds(30);

    private readonly RecordingWorkspace _workspace = new();
    private readonly EdfReaderSessionManager _readers;
    private readonly ChannelLayoutSession _layouts;
    private readonly RecordingOpener _opener;
    private readonly DocumentExportCoordinators _exportCoordinators = new();
    private readonly DocumentExports _exports;
    private readonly RecordingCloseCleanup _closeCleanup;
    private readonly ProjectCommands _projects;
    private readonly WaveformDisplayPreferencesService _displayPreferences;
    private readonly AvalonDockWorkbenchHost _host;
    private readonly ActiveDocumentContext _context = new();
    private readonly WorkbenchThemeSurface _themeSurface;
    private readonly WorkbenchThemeService _theme;
    private readonly ChannelTableController _channelTable;
    private readonly ChannelsPaneView _channelsPane;
    private readonly RecordingInformationPaneView _informationPane;
    private readonly MeasurementValueController _measurementValues;
    private readonly AmplitudeDeltaController _amplitudeDeltas;
    private readonly RegionStatisticsController _regionStatistics;
    private readonly MeasurementsPaneView _measurementsPane;
    private readonly AnnotationsPaneView _annotationsPane;
    private readonly FrequencyAnalysisPaneView _frequencyPane;
    private readonly WorkbenchToolPaneController _toolPanes;
    private readonly WorkbenchLayoutService _layout;
    private readonly AmplitudeWheelZoomSession _wheelZoom = new();
    private readonly WorkbenchCommandModel _commands;
    private readonly RecordingDocumentViewFactory _viewFactory;
    private readonly Dictionary<WorkbenchItemId, RecordingDocumentView> _views = [];
    private readonly DispatcherTimer _recoveryTimer;
    private long _recoveryWrittenAt = -1;
    private bool _closeConfirmed;
    private bool _confirmingClose;

    public MainWindow()
    {
        InitializeComponent();

        // Recordings: reader sessions bound to the workspace, the file-loading service over them
        // and the per-recording channel layouts.
        _readers = new EdfReaderSessionManager(new EdfReaderFactory(new EdfHeaderReader(), new ConsoleLogger("EDFWorkbench")), _workspace);
        var files = new FileLoadingService(_readers, _workspace);
        _layouts = new ChannelLayoutSession(new FileChannelLayoutStore());
        _opener = new RecordingOpener(files, _layouts);
        _exports = new DocumentExports(_exportCoordinators, _readers);

        // Projects.
        var references = new RecordingReferenceService(new EdfHeaderReader());
        var projectStore = new FileProjectStore();
        _projects = new ProjectCommands(
            new ProjectSession(projectStore, new ProjectSnapshotFactory(references)),
            projectStore,
            new ProjectWorkspaceLoader(references, files, _workspace, _layouts),
            new ProjectRelinkService(references),
            _workspace);

        _displayPreferences = new WaveformDisplayPreferencesService(new FileWaveformDisplayPreferencesStore());

        // The docking host, then the theme: the palette must be merged before any pane or view
        // reads its waveform colours.
        _host = new AvalonDockWorkbenchHost();
        WorkbenchHostSlot.Content = _host;
        _themeSurface = new WorkbenchThemeSurface(
            _host,
            () => _views.Values,
            signalPalette: () => _displayPreferences.Current.SignalPalette);
        _theme = new WorkbenchThemeService(new FileThemePreferenceStore(), _themeSurface);

        // The five tool panes; the controller registers them with the host.
        _channelTable = new ChannelTableController(OnChannelPresentationEdited);
        _channelsPane = new ChannelsPaneView(_channelTable);
        _informationPane = new RecordingInformationPaneView(_channelTable);
        _measurementValues = new MeasurementValueController(new SampleValueResolver(_readers));
        _amplitudeDeltas = new AmplitudeDeltaController(new SampleValueResolver(_readers));
        _regionStatistics = new RegionStatisticsController(new RegionStatisticsService(_readers));
        _measurementsPane = new MeasurementsPaneView(_measurementValues, _amplitudeDeltas, _regionStatistics);
        _annotationsPane = new AnnotationsPaneView(new AnnotationCsvExporter());
        _frequencyPane = new FrequencyAnalysisPaneView(new FrequencyAnalysisService(_readers), _themeSurface.CurrentWaveformTheme);
        _toolPanes = new WorkbenchToolPaneController(
            _context,
            _host,
            _channelTable,
            _channelsPane,
            _annotationsPane,
            _informationPane,
            _measurementsPane,
            _frequencyPane,
            RescheduleActiveRegionStatistics,
            _frequencyPane.Reschedule);

        // The saved dock layout keeps only registered panes, so it is restored after them.
        _layout = new WorkbenchLayoutService(_host, new FileLayoutStore(), message => ShowStatus(WorkspaceStatus.Warning(message)));
        _layout.Restore();

        _commands = new WorkbenchCommandModel(
            _workspace,
            _context,
            _toolPanes,
            _host,
            () => _ = OpenRecordingsFromDialogAsync(),
            () =>
            {
                // The default layout re-adds every tab; the active recording's tab comes to the front again.
                _layout.Reset();
                if (_workspace.ActiveDocument is { } active)
                    OnWorkspaceActiveDocumentChanged(active);
            },
            _wheelZoom,
            new WorkbenchFocusModeController(_host));
        _viewFactory = new RecordingDocumentViewFactory(
            _readers,
            new UserAnnotationSidecarStore(),
            _exportCoordinators,
            _wheelZoom,
            _displayPreferences,
            () => _themeSurface.CurrentWaveformTheme);
        _closeCleanup = new RecordingCloseCleanup(_workspace, _layouts, _exportCoordinators, ReleasePanes);
        CreateUpdateServices();

        // Documents: the workspace is the truth of which recordings are open and which is active;
        // the host's tabs and the active-document context follow it, and a tab the user activates
        // or closes is handed back to it.
        _workspace.DocumentOpened += (_, e) => OnUiThread(() => ShowDocument(e.Document));
        _workspace.ActiveDocumentChanged += (_, e) => OnUiThread(() => OnWorkspaceActiveDocumentChanged(e.Document));
        _workspace.DocumentClosed += (_, e) => OnUiThread(() => OnWorkspaceDocumentClosed(e.Document));
        _host.ActiveDocumentChanged += OnHostActiveDocumentChanged;
        _host.DocumentClosed += OnHostDocumentClosed;
        _context.ActiveChanged += (_, _) => UpdateAmplitudeScaleStatus();

        _toolPanes.StatusReported += (_, status) => ShowStatus(status);
        _measurementsPane.ExactRegionChanged += OnExactRegionChanged;
        _measurementsPane.ExportRequested += (_, request) => _ = ExportMeasurementRowsAsync(request.Rows);
        _frequencyPane.ExportRequested += (_, _) => _ = ExportFrequencyAnalysisAsync();
        // Export progress comes from the export's own threads; it is shown without holding them up.
        _exports.StatusChanged += (sender, status) => Dispatcher.InvokeAsync(() => ShowExportStatus(sender as DocumentExportCoordinator, status));
        _commands.Changed += (_, _) => OnUiThread(RefreshCommandState);
        _theme.ThemeChanged += (_, _) => OnThemeChanged();
        _displayPreferences.Changed += (_, _) => OnDisplayPreferencesChanged();
        _projects.Session.Changed += (_, _) => OnUiThread(UpdateTitle);

        BindCommands();
        _recoveryTimer = new DispatcherTimer(RecoveryInterval, DispatcherPriority.Background, async (_, _) => await WriteRecoveryAsync(), Dispatcher);
        _recoveryTimer.Start();
        UpdateTitle();
        UpdateAmplitudeScaleStatus();
        RefreshCommandState();
    }

    /// <summary>
    /// Runs after the window is shown: the crash-recovery prompt, the files named on the command
    /// line, the preview notice and the automatic update check.
    /// </summary>
    public async Task StartAsync(IReadOnlyList<string> files)
    {
        await OfferRecoveryAsync();
        await OpenRecordingsAsync(files);
        await StartUpdatesAsync();
    }

    /// <summary>Files a later start of the program handed on; the window comes to the front.</summary>
    public void OpenForwardedFiles(IReadOnlyList<string> files)
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        _ = OpenRecordingsAsync(files);
    }

    /// <summary>
    /// Workspace events can come from a project load's worker thread; the window's part runs on
    /// the UI thread, before the raising call returns.
    /// </summary>
    private void OnUiThread(Action action)
    {
        if (Dispatcher.CheckAccess())
            action();
        else
            Dispatcher.Invoke(action);
    }

    private void ShowDocument(RecordingDocument document)
    {
        _projects.Session.MarkDirty();
        var view = _viewFactory.Create(document);
        view.StatusReported += (_, status) => ShowStatus(status);
        view.MeasurementSnapshotChanged += (_, _) => OnMeasurementSnapshotChanged(view);
        view.AmplitudeScaleContextChanged += (_, _) =>
        {
            if (ReferenceEquals(_context.ActiveView, view))
                UpdateAmplitudeScaleStatus();
        };
        _views[WorkbenchItemId.ForDocument(document.Id)] = view;
        _host.OpenDocument(WorkbenchDocument.ForRecording(document), view, document.FilePath);
        // The host reports the new tab as active; the context follows either way.
        _context.Set(view);
    }

    private void OnWorkspaceActiveDocumentChanged(RecordingDocument document)
    {
        var id = WorkbenchItemId.ForDocument(document.Id);
        _host.ActivateDocument(id);
        if (_views.TryGetValue(id, out var view))
            _context.Set(view);
    }

    /// <summary>A tab the user brought forward makes its recording the active one.</summary>
    private void OnHostActiveDocumentChanged(object? sender, WorkbenchItemId? id)
    {
        if (id is not { } item || !_views.TryGetValue(item, out var view))
            return;
        if (_workspace.IsDocumentOpen(view.Document.Id))
            _workspace.SetActiveDocument(view.Document.Id);
        _context.Set(view);
    }

    /// <summary>A close command closed the recording: its tab closes too.</summary>
    private void OnWorkspaceDocumentClosed(RecordingDocument document)
    {
        _projects.Session.MarkDirty();
        var id = WorkbenchItemId.ForDocument(document.Id);
        if (_host.IsHosting(id))
            _host.CloseDocument(id);
        if (_views.Remove(id, out var view))
            ReleaseView(view);
        if (_workspace.ActiveDocument is null)
            _context.Set(null);
    }

    /// <summary>The user closed the tab: the recording closes in the workspace.</summary>
    private void OnHostDocumentClosed(object? sender, WorkbenchItemId id)
    {
        if (_views.Remove(id, out var view))
            ReleaseView(view);
    }

    private void ReleaseView(RecordingDocumentView view)
    {
        if (ReferenceEquals(_context.ActiveView, view))
            _context.Set(null);
        _closeCleanup.Closed(view.Document);
        view.Dispose();
        if (_workspace.ActiveDocument is { } active
            && _views.TryGetValue(WorkbenchItemId.ForDocument(active.Id), out var next))
            _context.Set(next);
    }

    private void ReleasePanes(RecordingDocumentId documentId)
    {
        _annotationsPane.ReleaseDocument(documentId);
        _channelsPane.ReleaseDocument(documentId);
    }

    /// <summary>
    /// After a layout or project presentation (channels, window, selected region) was applied to
    /// open documents, the views draw it, the measurements follow it and the panes show it.
    /// </summary>
    private void RefreshRestoredDocuments()
    {
        foreach (var view in _views.Values)
        {
            view.RequestRender();
            view.RefreshMeasurementOverlays();
            RescheduleMeasurements(view.Document);
        }

        _frequencyPane.Reschedule();
        if (_context.ActiveDocument is { } active)
        {
            _channelTable.Bind(active);
            _channelsPane.ShowDocument(active);
            _informationPane.ShowDocument(active);
        }

        _toolPanes.RefreshPresentations();
        UpdateAmplitudeScaleStatus();
    }

    /// <summary>An edit in the Channels pane or the amplitude dialog changed what the waveform shows.</summary>
    private void OnChannelPresentationEdited()
    {
        (_context.ActiveView as RecordingDocumentView)?.RequestRender();
        _projects.Session.MarkDirty();
        UpdateAmplitudeScaleStatus();
    }

    private void OnMeasurementSnapshotChanged(RecordingDocumentView view)
    {
        _projects.Session.MarkDirty();
        RescheduleMeasurements(view.Document);
    }

    private void OnExactRegionChanged(object? sender, ExactRegionChangedEventArgs e)
    {
        if (!_views.TryGetValue(WorkbenchItemId.ForDocument(e.DocumentId), out var view))
            return;
        _projects.Session.MarkDirty();
        view.RefreshMeasurementOverlays();
        RescheduleMeasurements(view.Document);
        if (ReferenceEquals(_context.ActiveView, view))
            _frequencyPane.Reschedule();
    }

    private void RescheduleMeasurements(RecordingDocument document)
    {
        _ = _measurementValues.Reschedule(document);
        _ = _amplitudeDeltas.Reschedule(document);
        _ = _regionStatistics.Reschedule(document);
    }

    private void RescheduleActiveRegionStatistics()
    {
        if (_context.ActiveDocument is { } document)
            _ = _regionStatistics.Reschedule(document);
    }

    private void UpdateAmplitudeScaleStatus()
    {
        var view = _context.ActiveView as RecordingDocumentView;
        AmplitudeScaleText.Text = AmplitudeScaleStatus.For(view?.Document, view?.CreateAmplitudeScaleContext());
    }

    private void ShowStatus(WorkspaceStatus status) => OnUiThread(() =>
    {
        WorkspaceStatusText.Text = status.Message;
        WorkspaceStatusText.ToolTip = status.Message;
        WorkspaceStatusText.FontWeight = status.Kind is StatusKind.Warning or StatusKind.Error
            ? FontWeights.SemiBold
            : FontWeights.Normal;
    });

    private void UpdateTitle()
    {
        var session = _projects.Session;
        var name = session.CurrentPath is { } path ? System.IO.Path.GetFileNameWithoutExtension(path) : "Untitled project";
        Title = $"{name}{(_projects.HasUnsavedWork ? " *" : string.Empty)} - {ProductTitle}";
    }

    private void OnThemeChanged()
    {
        _frequencyPane.ApplyTheme(_themeSurface.CurrentWaveformTheme);
        RefreshCommandState();
    }

    private void OnDisplayPreferencesChanged()
    {
        // The signal palette is part of the waveform theme.
        _themeSurface.RefreshWaveformTheme();
        _frequencyPane.ApplyTheme(_themeSurface.CurrentWaveformTheme);
        RefreshCommandState();
    }

    private async Task WriteRecoveryAsync()
    {
        var version = _projects.Session.ChangeVersion;
        if (version == _recoveryWrittenAt)
            return;
        try
        {
            await _projects.WriteRecoveryAsync();
            _recoveryWrittenAt = version;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A copy that could not be written costs nothing now; the next tick tries again.
        }
    }

    /// <summary>
    /// Closing asks first about unsaved project work; the close then goes ahead from the answer.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        if (_closeConfirmed)
        {
            base.OnClosing(e);
            return;
        }

        e.Cancel = true;
        if (_confirmingClose)
            return;
        _confirmingClose = true;
        try
        {
            if (await ConfirmProjectCloseAsync())
            {
                _closeConfirmed = true;
                // WPF refuses a Close inside the Closing event, so it is posted to run after it.
                Dispatcher.InvokeAsync(Close);
            }
        }
        finally
        {
            _confirmingClose = false;
        }
    }

    /// <summary>Saves what the next start restores, then lets every part go.</summary>
    protected override void OnClosed(EventArgs e)
    {
        _recoveryTimer.Stop();
        _closeCleanup.SaveOpenLayouts();
        // Focus mode's hidden panes are put back first, so the saved layout is the user's own.
        _commands.RestoreWaveformFocusMode();
        _layout.Save();
        _projects.ExitedCleanly();
        _commands.Dispose();
        _toolPanes.Dispose();
        foreach (var view in _views.Values)
            view.Dispose();
        _views.Clear();
        _exportCoordinators.Dispose();
        _discovery?.Dispose();
        _readers.Dispose();
        base.OnClosed(e);
    }

    private static bool Ask(Window owner, string message) =>
        MessageBox.Show(owner, message, ProductTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private static void Tell(Window owner, string message) =>
        MessageBox.Show(owner, message, ProductTitle, MessageBoxButton.OK, MessageBoxImage.Information);
}
