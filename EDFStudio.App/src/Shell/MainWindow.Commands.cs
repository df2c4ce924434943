/*
 * Connects each workbench routed command to a handler and an availability check, mostly through
 * Bind, which marks both the execute and can-execute events handled. ActivateDocument is wired on
 * its own because it needs the command parameter. Asynchronous handlers are started and not
 * awaited, so the binding returns at once and each handler reports its own outcome in the status
 * bar. Nothing here updates the menu check marks when state changes. RefreshCommandState asks WPF
 * to requery availability, then copies state from the command model, theme, preferences and update
 * service into the marks. The menus call it when they open, and the Recordings submenu is rebuilt
 * on every opening.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EDFStudio.App.Controls;
using EDFStudio.App.ViewModels;
using EDFStudio.App.Workbench;
using EDFStudio.Core.Scale;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;

namespace EDFStudio.App.Shell;

/// <summary>
/// The window's command bindings: every <see cref="WorkbenchCommands"/> command, with its
/// availability, and the check marks of the menu entries that show a state.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The groups follow the menu layout. A command given no check is always enabled, because Bind
    /// treats a null check as true.
    /// </summary>
    private void BindCommands()
    {
        // File.
        Bind(WorkbenchCommands.OpenRecording, _commands.OpenRecording);
        // The close commands use the command model's own flags rather than only testing for an
        // active document.
        Bind(WorkbenchCommands.CloseActiveRecording, _commands.CloseActiveRecording, () => _commands.CanCloseActiveRecording);
        Bind(WorkbenchCommands.CloseAllRecordings, _commands.CloseAllRecordings, () => _commands.CanCloseAllRecordings);
        // The returned task is discarded, so the command handler finishes before the project work
        // does.
        Bind(WorkbenchCommands.OpenProject, () => _ = OpenProjectAsync());
        Bind(WorkbenchCommands.SaveProject, () => _ = SaveProjectAsync(saveAs: false));
        Bind(WorkbenchCommands.SaveProjectAs, () => _ = SaveProjectAsync(saveAs: true));
        // Both locate commands share the project service's single availability flag.
        Bind(WorkbenchCommands.LocateMissingRecording, () => _ = LocateMissingRecordingAsync(), () => _projects.CanLocateMissingRecordings);
        Bind(WorkbenchCommands.LocateMissingRecordingsFolder, () => _ = LocateMissingRecordingsInFolderAsync(), () => _projects.CanLocateMissingRecordings);
        // The exports are enabled whenever a document is active. Whether there is anything to
        // export is checked inside each export method, which shows a warning instead.
        Bind(WorkbenchCommands.ExportWaveformCsv, () => _ = ExportVisibleWaveformAsync(), HasActiveDocument);
        Bind(WorkbenchCommands.ExportMetadataCsv, () => _ = ExportMetadataAsync(), HasActiveDocument);
        Bind(WorkbenchCommands.ExportWaveformImage, () => _ = ExportWaveformImageAsync(), HasActiveDocument);
        // The measurement export calls the pane directly. It needs an active document and the pane
        // must also report results it can export.
        Bind(WorkbenchCommands.ExportMeasurementCsv, _measurementsPane.RequestExportAll, () => HasActiveDocument() && _measurementsPane.CanExportResults);
        Bind(WorkbenchCommands.GenerateReport, () => _ = GenerateReportAsync(), HasActiveDocument);
        Bind(WorkbenchCommands.Exit, Close);

        // View: tool panes, layout, theme.
        Bind(WorkbenchCommands.ShowChannels, _commands.ShowChannels);
        Bind(WorkbenchCommands.ShowRecordingInformation, _commands.ShowRecordingInformation);
        Bind(WorkbenchCommands.ShowMeasurements, _commands.ShowMeasurements);
        Bind(WorkbenchCommands.ShowFrequencyAnalysis, _commands.ShowFrequencyAnalysis);
        Bind(WorkbenchCommands.ShowAmplitudeScale, ShowAmplitudeScaleDialog, () => _commands.CanAdjustAmplitudeScale);
        Bind(WorkbenchCommands.ToggleChannels, _commands.ToggleChannels);
        Bind(WorkbenchCommands.ToggleRecordingInformation, _commands.ToggleRecordingInformation);
        Bind(WorkbenchCommands.ToggleMeasurements, _commands.ToggleMeasurements);
        Bind(WorkbenchCommands.ToggleFrequencyAnalysis, _commands.ToggleFrequencyAnalysis);
        Bind(WorkbenchCommands.ToggleAnnotationsPanel, _commands.ToggleAnnotationsPanel, () => _commands.CanToggleAnnotationsPanel);
        Bind(WorkbenchCommands.ToggleWaveformFocusMode, _commands.ToggleWaveformFocusMode);
        Bind(WorkbenchCommands.ResetWorkspace, _commands.ResetWorkspace);
        // The preferences record is copied with only this flag flipped and then set as a whole, so
        // every other preference keeps its value.
        Bind(WorkbenchCommands.ToggleExpandedToolRail, () => _displayPreferences.Set(
            _displayPreferences.Current with { ExpandedToolRail = !_displayPreferences.Current.ExpandedToolRail }));
        Bind(WorkbenchCommands.SelectLightTheme, () => _theme.Apply(WorkbenchTheme.Light));
        Bind(WorkbenchCommands.SelectDarkTheme, () => _theme.Apply(WorkbenchTheme.Dark));

        // Recordings.
        Bind(WorkbenchCommands.NextDocument, _commands.ActivateNextDocument, () => _commands.CanSwitchDocuments);
        Bind(WorkbenchCommands.PreviousDocument, _commands.ActivatePreviousDocument, () => _commands.CanSwitchDocuments);
        // This command is bound without Bind because it needs the parameter. It is enabled only
        // when the parameter is a RecordingDocumentId, which the Recordings submenu entries
        // supply, and it leaves e.Handled unset.
        CommandBindings.Add(new CommandBinding(
            WorkbenchCommands.ActivateDocument,
            (_, e) => { if (e.Parameter is RecordingDocumentId id) _commands.ActivateDocument(id); },
            (_, e) => e.CanExecute = e.Parameter is RecordingDocumentId));

        // Waveform: tools, amplitude, selected region.
        Bind(WorkbenchCommands.SelectNavigateTool, () => _commands.SelectTool(InteractionTool.Navigate), () => _commands.CanUseTools);
        Bind(WorkbenchCommands.SelectPointTool, () => _commands.SelectTool(InteractionTool.Point), () => _commands.CanUseTools);
        Bind(WorkbenchCommands.SelectTwoPointTool, () => _commands.SelectTool(InteractionTool.TwoPoint), () => _commands.CanUseTools);
        Bind(WorkbenchCommands.SelectRegionTool, () => _commands.SelectTool(InteractionTool.Region), () => _commands.CanUseTools);
        // Each amplitude command passes its result to ShowScaleResult, which warns on failure and
        // refreshes the scale status.
        Bind(WorkbenchCommands.FitVisibleAmplitude, () => ShowScaleResult(_commands.AdjustAmplitudeScale(VerticalAmplitudeScaleCommand.FitVisible)), () => _commands.CanAdjustAmplitudeScale);
        Bind(WorkbenchCommands.ZoomInAmplitude, () => ShowScaleResult(_commands.AdjustAmplitudeScale(VerticalAmplitudeScaleCommand.ZoomIn)), () => _commands.CanAdjustAmplitudeScale);
        Bind(WorkbenchCommands.ZoomOutAmplitude, () => ShowScaleResult(_commands.AdjustAmplitudeScale(VerticalAmplitudeScaleCommand.ZoomOut)), () => _commands.CanAdjustAmplitudeScale);
        Bind(WorkbenchCommands.FitAllVisibleAmplitudes, () => ShowScaleResult(_commands.FitAllVisibleAmplitudeScales()), () => _commands.CanFitAllVisibleAmplitudeScales);
        // Wheel zoom on and off are always enabled, and their check marks come from
        // RefreshCommandState.
        Bind(WorkbenchCommands.EnableAmplitudeWheelZoom, () => _commands.SelectAmplitudeWheelZoomMode(AmplitudeWheelZoomMode.On));
        Bind(WorkbenchCommands.DisableAmplitudeWheelZoom, () => _commands.SelectAmplitudeWheelZoomMode(AmplitudeWheelZoomMode.Off));
        // All four region commands require a completed region.
        Bind(WorkbenchCommands.ZoomToSelectedRegion, _commands.ZoomToSelectedRegion, () => _commands.CanUseCompletedRegion);
        Bind(WorkbenchCommands.AddAnnotationForSelectedRegion, _commands.AddAnnotationForSelectedRegion, () => _commands.CanUseCompletedRegion);
        Bind(WorkbenchCommands.ExportSelectedRegion, _commands.ExportSelectedRegion, () => _commands.CanUseCompletedRegion);
        Bind(WorkbenchCommands.ClearSelectedRegion, _commands.ClearSelectedRegion, () => _commands.CanUseCompletedRegion);

        // Tools and Help.
        Bind(WorkbenchCommands.ShowDisplayPreferences, ShowDisplayPreferences);
        // Both update commands stay disabled when _updates is null.
        Bind(WorkbenchCommands.CheckForUpdates, () => _ = CheckForUpdatesAsync(Updates.UpdateCheckIntent.UserInitiated), () => _updates is not null);
        Bind(WorkbenchCommands.ToggleAutomaticUpdateChecks, ToggleAutomaticUpdateChecks, () => _updates is not null);
        Bind(WorkbenchCommands.About, ShowAbout);
    }

    /// <summary>
    /// Marking both events handled stops routing at this window's binding. A null canExecute makes
    /// the command always available.
    /// </summary>
    private void Bind(RoutedUICommand command, Action execute, Func<bool>? canExecute = null)
    {
        CommandBindings.Add(new CommandBinding(
            command,
            (_, e) =>
            {
                execute();
                e.Handled = true;
            },
            (_, e) =>
            {
                e.CanExecute = canExecute?.Invoke() ?? true;
                e.Handled = true;
            }));
    }

    /// <summary>
    /// Used as a can-execute check by the export and report commands.
    /// </summary>
    private bool HasActiveDocument() => _workspace.ActiveDocument is not null;

    /// <summary>
    /// A warning appears only when the update failed and carries a non-blank error, so a failure
    /// without text shows nothing. UpdateAmplitudeScaleStatus runs in every case.
    /// </summary>
    private void ShowScaleResult(ScaleUpdateResult result)
    {
        if (!result.Success && !string.IsNullOrWhiteSpace(result.Error))
            ShowStatus(WorkspaceStatus.Warning(result.Error));
        UpdateAmplitudeScaleStatus();
    }

    /// <summary>The command model's single requery signal, plus the menu's check marks.</summary>
    private void RefreshCommandState()
    {
        // This makes WPF run every CanExecute callback again. The check marks below are assigned
        // directly because they are not bound to any command state.
        CommandManager.InvalidateRequerySuggested();
        ToggleChannelsItem.IsChecked = _commands.IsChannelsVisible;
        ToggleRecordingInformationItem.IsChecked = _commands.IsRecordingInformationVisible;
        ToggleMeasurementsItem.IsChecked = _commands.IsMeasurementsVisible;
        ToggleFrequencyAnalysisItem.IsChecked = _commands.IsFrequencyAnalysisVisible;
        ToggleAnnotationsItem.IsChecked = _commands.IsAnnotationsPanelVisible;
        FocusModeItem.IsChecked = _commands.IsWaveformFocusModeEnabled;
        ExpandedToolRailItem.IsChecked = _displayPreferences.Current.ExpandedToolRail;
        LightThemeItem.IsChecked = _theme.IsLight;
        DarkThemeItem.IsChecked = _theme.IsDark;
        // The tool is read once, so all four marks compare against the same value and exactly one
        // of them matches.
        var tool = _commands.ActiveTool;
        NavigateToolItem.IsChecked = tool == InteractionTool.Navigate;
        PointToolItem.IsChecked = tool == InteractionTool.Point;
        TwoPointToolItem.IsChecked = tool == InteractionTool.TwoPoint;
        RegionToolItem.IsChecked = tool == InteractionTool.Region;
        WheelZoomOnItem.IsChecked = _commands.IsAmplitudeWheelZoomOn;
        WheelZoomOffItem.IsChecked = _commands.IsAmplitudeWheelZoomOff;
        // The comparison with true leaves the item unchecked when _updates is null.
        AutomaticUpdateChecksItem.IsChecked = _updates?.AutomaticChecks == true;
        // The title is refreshed together with the marks each time.
        UpdateTitle();
    }

    /// <summary>A pane hidden or floated by hand changes no command state, so menus read it when they open.</summary>
    private void Menu_SubmenuOpened(object sender, RoutedEventArgs e) => RefreshCommandState();

    /// <summary>One entry per open recording, checked for the active one.</summary>
    private void RecordingsMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // SubmenuOpened bubbles up from nested submenus, so only an opening of the Recordings menu
        // itself rebuilds the list.
        if (!ReferenceEquals(e.OriginalSource, RecordingsMenu))
            return;
        // The first three items are kept. Everything after them is the previous opening's list and
        // is removed before the rebuild.
        while (RecordingsMenu.Items.Count > 3)
            RecordingsMenu.Items.RemoveAt(3);
        // Entries one to nine get an underscore access key. For example, the third document shows
        // as "3 name" with the 3 underlined, and the tenth and later entries show the plain name.
        var number = 1;
        foreach (var document in _commands.OpenDocuments)
        {
            RecordingsMenu.Items.Add(new MenuItem
            {
                Header = number <= 9 ? $"_{number} {document.DisplayName}" : document.DisplayName,
                ToolTip = document.FilePath,
                Command = WorkbenchCommands.ActivateDocument,
                CommandParameter = document.Id,
                IsChecked = _commands.IsActiveDocument(document.Id),
            });
            number++;
        }
    }

    /// <summary>
    /// This does nothing unless the active view is a recording document view. The dialog is modal,
    /// and the status is refreshed after it closes whatever the user did.
    /// </summary>
    private void ShowAmplitudeScaleDialog()
    {
        if (_context.ActiveView is not RecordingDocumentView view)
            return;
        new Controls.AmplitudeScaleDialog(view.Document, _channelTable, view.CreateAmplitudeScaleContext()) { Owner = this }.ShowDialog();
        UpdateAmplitudeScaleStatus();
    }

    /// <summary>
    /// The dialog starts from the current preferences. They are replaced only when the user
    /// confirms and the dialog has a result, so Cancel changes nothing.
    /// </summary>
    private void ShowDisplayPreferences()
    {
        var dialog = new Controls.DisplayPreferencesDialog(_displayPreferences.Current) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Result is { } preferences)
            _displayPreferences.Set(preferences);
    }
}
