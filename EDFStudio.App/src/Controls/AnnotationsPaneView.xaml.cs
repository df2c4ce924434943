using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EDFStudio.App.Services;
using EDFStudio.App.ViewModels;
using EDFStudio.App.Workbench;
using EDFStudio.Core.Workspace;
using Microsoft.Win32;

namespace EDFStudio.App.Controls;

/// <summary>
/// Annotations pane: browses the active view's recording and user annotations (search, event
/// filter, visible window, sort, repeated-text summary and drill-down), steps to the previous or
/// next one in the waveform, and exports them to CSV. Each document keeps its own filters until
/// it is released.
/// </summary>
public partial class AnnotationsPaneView : UserControl, IAnnotationsPane
{
    private readonly IAnnotationCsvExporter _exporter;
    private readonly Dictionary<RecordingDocumentId, BrowserState> _states = new();
    private RecordingDocumentView? _view;
    private IReadOnlyList<AnnotationBrowserItem> _source = [];
    private AnnotationBrowserProjection _projection = new([], [], null);
    private AnnotationGroupKey? _drillDown;
    private string? _currentIdentity;
    // True while the controls are being set from code, so their change events do not re-project.
    private bool _applyingState = true;

    public AnnotationsPaneView(IAnnotationCsvExporter exporter)
    {
        _exporter = exporter ?? throw new ArgumentNullException(nameof(exporter));
        InitializeComponent();
        _applyingState = false;
        // Projects once so the empty-pane text shows before any view arrives.
        Project();
    }

    public WorkbenchToolPane Pane => WorkbenchToolPane.Annotations;

    public WorkbenchDockZone Zone => Pane.Placement.Zone;

    public FrameworkElement View => this;

    public event EventHandler<WorkspaceStatus>? StatusReported;

    public void ShowView(IRecordingDocumentView? view)
    {
        if (_view is not null)
        {
            // The outgoing document's filters, drill-down and last annotation are stored before
            // its events are detached.
            _states[_view.Document.Id] = new BrowserState(ReadQuery(), _drillDown, _currentIdentity);
            _view.Annotations.Changed -= OnSourceChanged;
            _view.NavigationChanged -= OnNavigationChanged;
        }

        // A view of any other type is treated as no view.
        _view = view as RecordingDocumentView;
        // A document not seen before starts from the default query with no drill-down.
        var state = _view is not null && _states.TryGetValue(_view.Document.Id, out var kept)
            ? kept
            : new BrowserState(new AnnotationBrowserQuery(), null, null);
        if (_view is not null)
        {
            _view.Annotations.Changed += OnSourceChanged;
            _view.NavigationChanged += OnNavigationChanged;
        }

        // The restored state goes into the controls before the source is rebuilt and projected, so
        // the first projection already uses it.
        ApplyState(state);
        RebuildSource();
        Project();
    }

    /// <summary>The pane follows the active view (<see cref="ShowView"/>); without a document it empties.</summary>
    public void ShowDocument(RecordingDocument? document)
    {
        if (document is null)
        {
            ShowView(null);
        }
    }

    public void ReleaseDocument(RecordingDocumentId documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        // A closing document shown now is let go first, so its filters are not kept again.
        if (_view is not null && _view.Document.Id.Equals(documentId))
        {
            ShowView(null);
        }

        _states.Remove(documentId);
    }

    private void OnSourceChanged(object? sender, EventArgs e)
    {
        RebuildSource();
        Project();
    }

    private void OnNavigationChanged(object? sender, EventArgs e)
    {
        // Only the visible-window filter depends on navigation, so with it off a move needs no
        // re-projection.
        if (VisibleWindowBox.IsChecked == true)
        {
            Project();
        }
    }

    private void Query_Changed(object sender, RoutedEventArgs e)
    {
        if (!_applyingState)
        {
            Project();
        }
    }

    private void RebuildSource() =>
        _source = _view?.Annotations.Overlays.Select(overlay => new AnnotationBrowserItem(overlay)).ToArray() ?? [];

    private void Project()
    {
        _projection = AnnotationBrowserProjector.ProjectRows(_source, ReadQuery(), _view?.Document.State.Window, _drillDown);
        // Rows are rebuilt on every projection, so the selection is carried over by stable
        // identity. With no row selected it falls back to the last annotation gone to.
        var selected = (RowList.SelectedItem as IAnnotationBrowserRow)?.StableIdentity ?? _currentIdentity;
        RowList.ItemsSource = _projection.Rows;
        // Null when that identity has no row in the new projection.
        RowList.SelectedItem = _projection.Rows.FirstOrDefault(row => row.StableIdentity == selected);

        var kind = AuxiliaryPanePresentationPolicy.ClassifyAnnotations(
            _view is not null, _view?.Annotations.IsLoaded == true, _source.Count, DocumentLongOperationStateKind.Hidden);
        var populated = kind == AuxiliaryPaneContentKind.Populated;
        EmptyText.Text = kind switch
        {
            AuxiliaryPaneContentKind.Loading => "Loading annotations…",
            _ when _view is null => "No recording open.",
            _ => "This recording has no annotations."
        };
        EmptyText.Visibility = populated ? Visibility.Collapsed : Visibility.Visible;
        RowList.Visibility = populated ? Visibility.Visible : Visibility.Collapsed;
        PreviousButton.IsEnabled = populated;
        NextButton.IsEnabled = populated;
        ExportButton.IsEnabled = populated;
        BackButton.Visibility = _drillDown is null ? Visibility.Collapsed : Visibility.Visible;
        // Compares the filtered members with the whole source, for example "12 of 40 annotations".
        CountText.Text = !populated
            ? string.Empty
            : _drillDown is { } group
                ? $"{_projection.Members.Count} annotations \"{group.Text}\""
                : $"{_projection.Members.Count} of {_source.Count} annotations";
    }

    private AnnotationBrowserQuery ReadQuery() => new()
    {
        SearchText = SearchBox.Text,
        EventFilter = Enum.Parse<AnnotationEventFilter>(SelectedTag(EventFilterBox)),
        SortField = Enum.Parse<AnnotationSortField>(SelectedTag(SortBox)),
        VisibleWindowOnly = VisibleWindowBox.IsChecked == true,
        SummarizeRepeated = SummarizeBox.IsChecked == true
    };

    private void ApplyState(BrowserState state)
    {
        _applyingState = true;
        SearchBox.Text = state.Query.SearchText;
        Select(EventFilterBox, state.Query.EventFilter.ToString());
        Select(SortBox, state.Query.SortField.ToString());
        VisibleWindowBox.IsChecked = state.Query.VisibleWindowOnly;
        SummarizeBox.IsChecked = state.Query.SummarizeRepeated;
        _drillDown = state.DrillDown;
        _currentIdentity = state.CurrentIdentity;
        // Cleared so the next projection selects the restored identity rather than a row left over
        // from the previous document.
        RowList.SelectedItem = null;
        _applyingState = false;
    }

    private static string SelectedTag(ComboBox box) => (string)((ComboBoxItem)box.SelectedItem).Tag;

    private static void Select(ComboBox box, string tag) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().First(item => (string)item.Tag == tag);

    private void RowList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void RowList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OpenSelected();
            e.Handled = true;
        }
    }

    /// <summary>A group row drills into its members; an annotation row goes to it in the waveform.</summary>
    private void OpenSelected()
    {
        switch (RowList.SelectedItem)
        {
            case AnnotationBrowserGroup group:
                _drillDown = group.Key;
                Project();
                break;
            case AnnotationBrowserItem item:
                GoTo(item);
                break;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        _drillDown = null;
        Project();
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => Step(-1);

    private void Next_Click(object sender, RoutedEventArgs e) => Step(1);

    private void Step(int direction)
    {
        // A selected summary row is not an item, so stepping then starts from the last annotation
        // gone to.
        var current = RowList.SelectedItem is AnnotationBrowserItem selected ? selected.StableIdentity : _currentIdentity;
        if (AnnotationBrowserNavigation.Move(_projection.Members, current, direction) is not { } next)
        {
            Report(WorkspaceStatus.Info(direction > 0 ? "No later annotation." : "No earlier annotation."));
            return;
        }

        // A member folded into a summary row has no row of its own to select.
        RowList.SelectedItem = _projection.Rows.FirstOrDefault(row => row.StableIdentity == next.StableIdentity);
        if (RowList.SelectedItem is not null)
        {
            RowList.ScrollIntoView(RowList.SelectedItem);
        }

        GoTo(next);
    }

    private void GoTo(AnnotationBrowserItem item)
    {
        if (_view is null)
        {
            return;
        }

        // Recorded before navigating, so later steps start from here even when the navigation
        // fails.
        _currentIdentity = item.StableIdentity;
        var result = _view.GoToAnnotation(item.Overlay);
        Report(result.Success
            ? WorkspaceStatus.Info($"{item.AccessibleName}. {result.Message}")
            : WorkspaceStatus.Warning(result.Message));
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_view is null)
        {
            return;
        }

        // Members of the current projection, so the filters and the drill-down apply.
        var filtered = _projection.Members;
        // A selected summary row stands for all of its members.
        var selected = RowList.SelectedItems.OfType<IAnnotationBrowserRow>()
            .SelectMany(row => row is AnnotationBrowserGroup group
                ? filtered.Where(member => AnnotationBrowserProjector.BelongsTo(member, group.Key))
                : row is AnnotationBrowserItem item ? [item] : [])
            .Distinct()
            .ToArray();
        var owner = Window.GetWindow(this);
        var choice = new AnnotationExportDialog(_source, filtered, selected) { Owner = owner };
        if (choice.ShowDialog() != true)
        {
            return;
        }

        // The suggested name comes from the document name, so "sleep.edf" suggests
        // "sleep-annotations.csv".
        var destination = new SaveFileDialog
        {
            Title = "Export annotations",
            Filter = "CSV files (*.csv)|*.csv",
            FileName = Path.GetFileNameWithoutExtension(_view.Document.DisplayName) + "-annotations.csv",
            OverwritePrompt = true
        };
        if (destination.ShowDialog(owner) != true)
        {
            return;
        }

        // The rows are taken after both dialogs close, from the source as it is at that moment.
        var rows = AnnotationExportProjector.CreateSnapshot(choice.Scope, choice.Provenance, _source, filtered, selected);
        // Progress is not observed and the export cannot be cancelled. Only I/O and access
        // failures become a warning; other exceptions leave this async void handler.
        try
        {
            var result = await _exporter.ExportAsync(destination.FileName, rows, new Progress<AnnotationExportProgress>(), CancellationToken.None);
            Report(WorkspaceStatus.Info($"Exported {result.Rows} annotations to {Path.GetFileName(destination.FileName)}."));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Report(WorkspaceStatus.Warning($"The annotations could not be written: {exception.Message}"));
        }
    }

    private void Report(WorkspaceStatus status) => StatusReported?.Invoke(this, status);

    private sealed record BrowserState(AnnotationBrowserQuery Query, AnnotationGroupKey? DrillDown, string? CurrentIdentity);
}
