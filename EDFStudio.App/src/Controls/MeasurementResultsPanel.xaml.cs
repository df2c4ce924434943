/*
 * Shows measurement results either as a grid of sections or as an empty-state message, and turns
 * context-menu actions into clipboard copies and CSV export requests. ShowResults stores the
 * state, asks the presentation policy whether to show primary content, fills the grid or the empty
 * text, then refreshes which menu items are enabled. Export projects the stored state into CSV
 * rows, can narrow them to the selected section, and raises ExportRequested only when rows remain.
 * A clipboard must be supplied through SetClipboardService before copying, or Copy reports failure
 * through CopyReported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EDFStudio.App.Export;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Controls;

/// <summary>Measurement results with explicit context menu copy actions.</summary>
public partial class MeasurementResultsPanel : UserControl
{
    /// <summary>
    /// Starting as Empty lets menu refresh and export checks run safely before ShowResults is first
    /// called.
    /// </summary>
    private MeasurementResultsState _state = MeasurementResultsState.Empty;
    /// <summary>
    /// Stays null until SetClipboardService is called; Copy checks for this.
    /// </summary>
    private IClipboardService? _clipboard;

    public MeasurementResultsPanel()
    {
        InitializeComponent();
    }

    /// <summary>Raised after copy with UI error message when unsuccessful.</summary>
    public event EventHandler<MeasurementCopyEventArgs>? CopyReported;

    /// <summary>Raised when the user requests CSV export.</summary>
    public event EventHandler<MeasurementExportRequest>? ExportRequested;

    /// <summary>True when the current policy metrics permit export.</summary>
    public bool HasExportableResults => _state.HasCopyableContent;

    /// <summary>Programmatic export of all results.</summary>
    public void RequestExportAll() => RaiseExport(selectedOnly: false);

    /// <summary>Projected rows from the current display policy (export handler consumes this).</summary>
    public IReadOnlyList<MeasurementCsvRow> ProjectResults() =>
        MeasurementResultsExportProjection.Project(_state);

    /// <summary>Inject clipboard for tests or production.</summary>
    public void SetClipboardService(IClipboardService clipboard)
    {
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
    }

    /// <summary>Replace displayed results.</summary>
    public void ShowResults(MeasurementResultsState state)
    {
        // A null argument becomes Empty, so later reads of _state need no null checks.
        _state = state ?? MeasurementResultsState.Empty;
        var metrics = AuxiliaryPanePresentationPolicy.ClassifyMeasurements(_state);
        // The policy's ShowPrimaryContent, based on the measurement metrics and on whether any
        // content exists, chooses between the grid and the empty message.
        var presentation = AuxiliaryPanePresentationPolicy.Create(metrics, _state.HasAnyContent);
        if (presentation.ShowPrimaryContent)
        {
            ResultsGrid.ItemsSource = MeasurementResultsSectionView.From(
                MeasurementResultsFormatter.BuildSections(_state));
            ResultsGrid.Visibility = Visibility.Visible;
            EmptyText.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Clearing the source drops old rows, so a stale selection cannot keep Export Selected
            // enabled.
            ResultsGrid.ItemsSource = null;
            ResultsGrid.Visibility = Visibility.Collapsed;
            EmptyText.Visibility = Visibility.Visible;
            // The message depends on whether a recording is open.
            EmptyText.Text = _state.HasDocument
                ? "No measurement results yet. Use a measurement tool on the waveform."
                : "No active recording.";
        }

        // Menu enablement follows the new state at once, not only when the menu next opens.
        RefreshContextMenuState();
    }

    private void ResultsGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Refreshing on opening picks up the current grid selection for Export Selected.
        RefreshContextMenuState();
    }

    private void MeasurementContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        RefreshContextMenuState();
    }

    private void RefreshContextMenuState()
    {
        var hasResults = _state.HasCopyableContent;
        CopySummaryMenuItem.IsEnabled = hasResults;
        CopyTableMenuItem.IsEnabled = hasResults;
        ExportAllMenuItem.IsEnabled = hasResults;
        // Export Selected also needs a selected section that the projection reports as having a
        // resolved result.
        ExportSelectedMenuItem.IsEnabled = hasResults &&
            ResultsGrid.SelectedItem is MeasurementResultsSectionView selected &&
            MeasurementResultsExportProjection.SectionHasResolvedResult(_state, selected.Section);
    }

    private void ExportAllMenuItem_Click(object sender, RoutedEventArgs e)
    {
        RaiseExport(selectedOnly: false);
    }

    private void ExportSelectedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        RaiseExport(selectedOnly: true);
    }

    private void RaiseExport(bool selectedOnly)
    {
        // This repeats the menu check because RequestExportAll can be called without the menu.
        if (!_state.HasCopyableContent)
        {
            return;
        }

        var rows = MeasurementResultsExportProjection.Project(_state);
        if (selectedOnly)
        {
            var selected = ResultsGrid.SelectedItem as MeasurementResultsSectionView;
            if (selected is null)
            {
                return;
            }

            // Matching is ordinal, so a selected section "Amplitude" keeps only rows whose Section
            // is exactly "Amplitude", with the same case.
            rows = rows.Where(r =>
                string.Equals(r.Section, selected.Section, StringComparison.Ordinal)).ToList();
        }

        // No event is raised for an empty result, so handlers never receive a request without
        // rows.
        if (rows.Count == 0)
        {
            return;
        }

        // The "selected" or "all" label tells the handler which scope the user chose.
        ExportRequested?.Invoke(this, new MeasurementExportRequest(rows, selectedOnly ? "selected" : "all"));
    }

    private void CopySummaryMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Copy(MeasurementCopyKind.Summary);
    }

    private void CopyTableMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Copy(MeasurementCopyKind.Table);
    }

    private void Copy(MeasurementCopyKind kind)
    {
        if (_clipboard is null)
        {
            // Failure is reported through the event rather than thrown, so the caller can show the
            // message.
            CopyReported?.Invoke(this, new MeasurementCopyEventArgs(false, "The clipboard is unavailable."));
            return;
        }

        var outcome = MeasurementResultsCopyCoordinator.Copy(_state, kind, _clipboard);
        // Success and message come unchanged from the coordinator's outcome.
        CopyReported?.Invoke(this, new MeasurementCopyEventArgs(outcome.Success, outcome.Message));
    }
}

/// <summary>Measurement clipboard copy outcome.</summary>
public sealed class MeasurementCopyEventArgs : EventArgs
{
    public MeasurementCopyEventArgs(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    /// <summary>True when clipboard write succeeded.</summary>
    public bool Success { get; }

    /// <summary>Diagnostic or user-facing status text.</summary>
    public string Message { get; }
}
