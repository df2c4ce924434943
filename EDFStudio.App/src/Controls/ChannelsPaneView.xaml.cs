/*
 * Shows the open recording's channel presentation tree in a data grid and keeps three selections
 * in step: the grid's rows, the selection in the presentation state, and the selection in the
 * channel table. Search, grouping, filter toggles, group collapse and presentation edits all end
 * in RefreshProjection, which rebuilds the grid rows from a state snapshot and the channel table
 * rows, then puts the selection back from state. When code itself changes controls or selection,
 * it sets one of three flags (_syncingChannelSelection, _syncingBrowserControls, _syncingGroups)
 * so the matching event handlers ignore those events and do not write them back. Context-menu
 * commands act on the row captured when the menu opens; after a structural change they push the
 * visible source channels to channel state and request a redraw. ChannelSelectionChanged is raised
 * only when one of the updates reports a real change.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using EDFStudio.App.Shell;
using EDFStudio.App.ViewModels;
using EDFStudio.App.Workbench;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Controls;

public partial class ChannelsPaneView : System.Windows.Controls.UserControl, IChannelsPane
{
    /// <summary>
    /// Selection and active state recorded before the visualization settings dialog opens. Clicking
    /// a row's settings button also changes the grid selection, so this record lets that change be
    /// undone before and after the dialog.
    /// </summary>
    private sealed record VisualizationInvocationState(
        IReadOnlyList<PresentationItemId> SelectedPresentationIds,
        int? ActiveSourceChannelIndex,
        PresentationItemId? ActivePresentationId,
        PresentationItemId? CurrentPresentationId);

    /// <summary>
    /// Browser state kept per document: the query (search text, grouping, filters) and which
    /// unit-group headers are collapsed. Activate switches to a document's entry and Release drops
    /// it.
    /// </summary>
    private readonly ChannelBrowserState _browser = new();
    /// <summary>
    /// Collapsed presentation groups, kept per document so each recording keeps its own tree
    /// expansion. A set is created on first use in SetGroupCollapsed; ids leave it on release,
    /// unmerge and group-copy removal.
    /// </summary>
    private readonly Dictionary<RecordingDocumentId, HashSet<PresentationItemId>> _collapsedPresentationGroups = new();
    /// <summary>
    /// Set by the preview mouse-down on a styleable row's settings button, and read then cleared by
    /// the click handler. When it is null, the click handler captures the state itself.
    /// </summary>
    private VisualizationInvocationState? _visualizationInvocation;
    private readonly ChannelTableController _channelTable;
    private RecordingDocument? _document;
    /// <summary>
    /// True while this code changes the grid's items or selection, so SignalsGrid_SelectionChanged
    /// does not copy that programmatic selection back into presentation state or the channel table.
    /// </summary>
    private bool _syncingChannelSelection;
    private int? _contextChannelIndex;
    /// <summary>
    /// The presentation the context menu acts on. It is set from the right-clicked row, from the
    /// current row when the menu is opened by keyboard or through the actions submenu, and reset to
    /// null when a right-click misses every row.
    /// </summary>
    private PresentationItemId? _contextPresentationId;
    /// <summary>
    /// Blocks query updates while SyncBrowserControlsFromQuery writes query values into the search
    /// box, combos and toggles. Without it, each control's change handler would rewrite the query
    /// and rebuild the grid once per control.
    /// </summary>
    private bool _syncingBrowserControls;
    /// <summary>
    /// Blocks collapse-state writes while a unit-group expander gets its initial state in its
    /// Loaded handler.
    /// </summary>
    private bool _syncingGroups;

    public ChannelsPaneView(ChannelTableController channelTable)
    {
        _channelTable = channelTable ?? throw new ArgumentNullException(nameof(channelTable));
        InitializeComponent();
    }

    public event EventHandler? ChannelSelectionChanged;
    public event EventHandler<WorkspaceStatus>? StatusReported;

    public WorkbenchToolPane Pane => WorkbenchToolPane.Channels;
    public WorkbenchDockZone Zone => Pane.Placement.Zone;
    public FrameworkElement View => this;

    public void ShowDocument(RecordingDocument? document)
    {
        _document = document;
        // Activation comes before SyncBrowserControlsFromQuery, so the search box and toggles show
        // the newly shown document's query, not the previous one's.
        _browser.Activate(document?.Id);
        if (document is null)
        {
            EmptyText.Visibility = Visibility.Visible;
            ChannelContent.Visibility = Visibility.Collapsed;
            // With no document, the grid's items are cleared so rows of the previous recording do
            // not stay behind the hidden content.
            SignalsGrid.ItemsSource = null;
            return;
        }

        EmptyText.Visibility = Visibility.Collapsed;
        ChannelContent.Visibility = Visibility.Visible;
        SyncBrowserControlsFromQuery();
        RefreshProjection();
    }

    /// <summary>
    /// Drops only the per-document browser and collapse state. _document is not changed, so a
    /// document that is still shown stays on screen until ShowDocument is called again.
    /// </summary>
    public void ReleaseDocument(RecordingDocumentId documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        _browser.Release(documentId);
        _collapsedPresentationGroups.Remove(documentId);
    }

    /// <summary>
    /// A plain waveform click passes no row or member hint, so the target resolves to the channel's
    /// canonical presentation.
    /// </summary>
    public bool SelectChannelFromWaveform(RecordingDocumentId documentId, int channelIndex) =>
        SelectPresentationFromWaveform(documentId, channelIndex, null, null);

    public bool SelectPresentationFromWaveform(
        RecordingDocumentId documentId,
        int channelIndex,
        PresentationItemId? rowId,
        PresentationItemId? memberId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        // Rejects a missing document, a different document, or an out-of-range index without
        // changing anything. With 8 channels, indices 0 to 7 are accepted and 8 returns false.
        if (_document is null
            || !_document.Id.Equals(documentId)
            || channelIndex < 0
            || channelIndex >= _document.State.Channels.ChannelCount)
        {
            return false;
        }

        var presentations = _document.State.Presentations;
        // The target is chosen in this order: the member hint, but only if it maps to
        // channelIndex; then the row hint, if it still exists; then the canonical item. For
        // example, a member mapping to channel 3 with channelIndex 5 is ignored, and the row hint
        // or the canonical item for 5 is used.
        var target = memberId is { } member && presentations.GetSourceChannelIndex(member) == channelIndex
            ? member
            : rowId is { } requestedRow && presentations.Contains(requestedRow)
                ? requestedRow
                : presentations.GetCanonicalItemId(channelIndex);
        // Each update is its own statement, so all three always run; their results are combined
        // afterwards.
        var activated = presentations.Activate(target);
        var channelChanged = _channelTable.SelectSingleAndActivate(_channelTable.Session, channelIndex);
        var selectionChanged = presentations.SetSelected(new[] { target });
        var changed = channelChanged || activated || selectionChanged;
        // The projection is rebuilt first, so the row search below runs against rows built from
        // the updated state.
        RefreshProjection();
        // The lookup tries the exact target, then the active row, then any row showing the
        // channel. If filters or a collapsed group hide all of them, the grid selection is left
        // alone while the state changes stay, and true is still returned.
        var row = SignalsGrid.Items.OfType<ChannelTreeRow>().FirstOrDefault(item => item.Id == target)
                  ?? SignalsGrid.Items.OfType<ChannelTreeRow>().FirstOrDefault(item => item.Id == presentations.ActiveRowId)
                  ?? SignalsGrid.Items.OfType<ChannelTreeRow>().FirstOrDefault(item => item.SourceIndex == channelIndex);
        if (row is not null)
        {
            // Prevents SignalsGrid_SelectionChanged from treating this programmatic one-row
            // selection as a user change.
            _syncingChannelSelection = true;
            try
            {
                SignalsGrid.SelectedItems.Clear();
                SignalsGrid.SelectedItems.Add(row);
                SignalsGrid.CurrentItem = row;
                SignalsGrid.ScrollIntoView(row);
            }
            finally
            {
                _syncingChannelSelection = false;
            }
        }
        // The return value only means the request was accepted. The event is raised only if the
        // active item, the channel table or the selection actually changed.
        if (changed)
        {
            ChannelSelectionChanged?.Invoke(this, EventArgs.Empty);
        }
        return true;
    }

    /// <summary>
    /// Source channels of the rows now in the grid, one per source index. A channel shown both
    /// standalone and inside a group, or as a copy, is counted once; group rows without a source
    /// are skipped.
    /// </summary>
    private IEnumerable<ChannelRow> PresentedRows() =>
        SignalsGrid.Items.OfType<ChannelTreeRow>()
            .Where(r => r.Source is not null)
            .Select(r => r.Source!)
            .DistinctBy(r => r.Index);

    private void RefreshProjection()
    {
        if (_document is null) return;
        // Null when the document has no collapsed groups yet; the predicate below then treats
        // every group as expanded.
        var collapsed = _collapsedPresentationGroups.GetValueOrDefault(_document.Id);
        var snapshot = _document.State.Presentations.CaptureSnapshot();
        // The projection gets two callbacks. A visibility change pushes the visible source
        // channels to channel state and requests a redraw, but only if SetVisibility reports a
        // change. A group rename only requests a redraw.
        var result = ChannelPresentationTreeProjection.Create(
            snapshot,
            _channelTable.Rows,
            _browser.Query,
            id => collapsed?.Contains(id) ?? false,
            (id, shown) =>
            {
                if (_document.State.Presentations.SetVisibility(id, shown))
                {
                    _document.State.Channels.SetVisibleChannels(_document.State.Presentations.VisibleSourceChannels());
                    _channelTable.RequestPresentationRender(_channelTable.Session);
                }
            },
            (id, name) =>
            {
                if (_document.State.Presentations.RenameGroup(id, name))
                {
                    _channelTable.RequestPresentationRender(_channelTable.Session);
                }
            },
            _document.State.Channels.ActiveChannelIndex);

        // Replacing ItemsSource and rebuilding the selection both raise SelectionChanged; the flag
        // keeps those events from being written back into state.
        _syncingChannelSelection = true;
        try
        {
            // Grouping by unit goes through a grouped view, which the grid's GroupStyle shows as
            // collapsible sections keyed by the unit text.
            var rows = new System.Windows.Data.ListCollectionView((System.Collections.IList)result.Rows);
            // Without unit grouping, no group description is added and the grid shows a flat list.
            if (_browser.Query.Grouping == ChannelGrouping.ByPhysicalUnit)
            {
                rows.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(nameof(ChannelTreeRow.Unit)));
            }
            SignalsGrid.ItemsSource = rows;
            // A new ItemsSource drops the old selected items, so the grid selection is rebuilt
            // from presentation state.
            RestoreVisibleSelection();
        }
        finally
        {
            _syncingChannelSelection = false;
        }

        var summary = ChannelStateSummary.Create(snapshot, _channelTable.Rows, result, _browser.Query.IsFiltering);
        ActiveContextText.Text = summary.ActiveContextText;
        ChannelCountText.Text = summary.TableStatusText;
        AutomationProperties.SetHelpText(ActiveContextText, summary.AccessibilityDescription);
        AutomationProperties.SetHelpText(ChannelCountText, summary.AccessibilityDescription);
        // Selected ids that are missing from the projected rows are counted. With 5 selected and 3
        // shown, the notice reads "2 selected rows hidden…" and is made visible; a count of 0
        // hides it.
        var shownPresentations = result.Rows.Select(row => row.Id).ToHashSet();
        var hiddenSelected = _document.State.Presentations.SelectedItems.Count(id => !shownPresentations.Contains(id));
        HiddenSelectedText.Text = $"{hiddenSelected} selected row{(hiddenSelected == 1 ? string.Empty : "s")} hidden from the table by filters, a collapsed group, or the system-channel setting; selection is unchanged.";
        HiddenSelectedText.Visibility = hiddenSelected > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private void SyncBrowserControlsFromQuery()
    {
        // Copies the active query into the controls, for example after switching documents or
        // clearing filters.
        var q = _browser.Query;
        _syncingBrowserControls = true;
        try
        {
            ChannelSearchBox.Text = q.SearchText;
            SelectComboByTag(GroupingCombo, q.Grouping.ToString());
            SelectComboByTag(VisibilityFilterCombo, q.Visibility.ToString());
            SelectedOnlyToggle.IsChecked = q.SelectedOnly;
            PinnedOnlyToggle.IsChecked = q.PinnedOnly;
            ShowSystemChannelsToggle.IsChecked = q.ShowSystemChannels;
        }
        finally
        {
            _syncingBrowserControls = false;
        }
    }

    private void ChannelSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_syncingBrowserControls || _document is null) return;
        // Every text change updates the query and rebuilds the grid at once.
        _browser.UpdateQuery(q => q.WithSearch(ChannelSearchBox.Text));
        RefreshProjection();
    }

    private void ChannelSearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape only clears a non-empty box; setting the text raises TextChanged, which updates
        // the query. When the box is already empty, Escape is left unhandled.
        if (e.Key == System.Windows.Input.Key.Escape && ChannelSearchBox.Text.Length > 0)
        {
            ChannelSearchBox.Text = string.Empty;
            e.Handled = true;
        }
    }

    private void GroupingCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_syncingBrowserControls || _document is null) return;
        // Combo item tags must be enum member names. A missing or unparseable tag leaves the query
        // unchanged.
        if (SelectedTag(GroupingCombo) is not { } tag || !Enum.TryParse<ChannelGrouping>(tag, out var grouping)) return;
        _browser.UpdateQuery(q => q.WithGrouping(grouping));
        RefreshProjection();
    }

    private void VisibilityFilterCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_syncingBrowserControls || _document is null) return;
        if (SelectedTag(VisibilityFilterCombo) is not { } tag || !Enum.TryParse<ChannelVisibilityFilter>(tag, out var visibility)) return;
        _browser.UpdateQuery(q => q.WithVisibility(visibility));
        RefreshProjection();
    }

    /// <summary>
    /// All three toggles share this handler. It reads all three every time, so the query always
    /// matches the full toggle state whichever one changed.
    /// </summary>
    private void FilterToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingBrowserControls || _document is null) return;
        var selectedOnly = SelectedOnlyToggle.IsChecked == true;
        var pinnedOnly = PinnedOnlyToggle.IsChecked == true;
        var showSystemChannels = ShowSystemChannelsToggle.IsChecked == true;
        _browser.UpdateQuery(q => q
            .WithSelectedOnly(selectedOnly)
            .WithPinnedOnly(pinnedOnly)
            .WithShowSystemChannels(showSystemChannels));
        RefreshProjection();
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        if (_document is null) return;
        // The query changes here without any control changing, so the controls are resynced
        // afterwards; the resync sets the flag itself, so their change handlers do not run the
        // refresh a second time.
        _browser.UpdateQuery(q => q.ClearFilters());
        SyncBrowserControlsFromQuery();
        RefreshProjection();
    }

    /// <summary>
    /// Each unit group's expander comes from the grid's group style and is recreated when the
    /// grouped view is rebuilt. On load it takes the stored collapsed state, and _syncingGroups
    /// stops the Expanded/Collapsed handlers from writing that state back.
    /// </summary>
    private void ChannelGroupExpander_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Expander expander || GroupHeaderOf(expander) is not { } header) return;
        _syncingGroups = true;
        try
        {
            expander.IsExpanded = !_browser.IsCollapsed(header);
        }
        finally
        {
            _syncingGroups = false;
        }
    }

    private void ChannelGroupExpander_Expanded(object sender, RoutedEventArgs e)
    {
        if (_syncingGroups || sender is not Expander expander || GroupHeaderOf(expander) is not { } header) return;
        _browser.SetCollapsed(header, false);
    }

    private void ChannelGroupExpander_Collapsed(object sender, RoutedEventArgs e)
    {
        if (_syncingGroups || sender is not Expander expander || GroupHeaderOf(expander) is not { } header) return;
        _browser.SetCollapsed(header, true);
    }

    private static string? GroupHeaderOf(Expander expander) =>
        (expander.DataContext as System.Windows.Data.CollectionViewGroup)?.Name as string;

    /// <summary>
    /// User-driven selection changes: merges the grid selection with hidden selected items, writes
    /// it to presentation state and the channel table, and makes the current row's channel active.
    /// </summary>
    private void SignalsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingChannelSelection || _document is null)
        {
            return;
        }
        // Selected items hidden by filters or collapsed groups are not in the grid, so they are
        // carried over from state instead of being dropped. With state {A, B}, B hidden, and the
        // user selecting C, the result is {C, B}.
        var presented = SignalsGrid.Items.OfType<ChannelTreeRow>().Select(r => r.Id).ToHashSet();
        var visibleSelected = SignalsGrid.SelectedItems.OfType<ChannelTreeRow>().Select(r => r.Id);
        var hiddenSelected = _document.State.Presentations.SelectedItems.Where(id => !presented.Contains(id));
        var selected = visibleSelected.Concat(hiddenSelected).Distinct().ToArray();
        var selectionChanged = _document.State.Presentations.SetSelected(selected);
        // Items without a source channel, such as group rows, add no index, so the channel table
        // receives only real source channels.
        var channels = selected
            .Select(_document.State.Presentations.GetSourceChannelIndex)
            .Where(index => index.HasValue)
            .Select(index => index!.Value);
        var contextChanged = _channelTable.SetSelection(_channelTable.Session, channels);
        var activeChanged = false;
        // The active channel follows the grid's current item only when that row has a source
        // index; a current group header leaves it unchanged.
        if (SignalsGrid.CurrentItem is ChannelTreeRow { SourceIndex: { } sourceIndex })
        {
            activeChanged = _channelTable.SetActiveChannel(_channelTable.Session, sourceIndex);
        }
        if (selectionChanged || contextChanged || activeChanged)
        {
            ChannelSelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Handled in the preview, so the toggle goes through row.IsVisible and the checkbox's own
    /// click handling is skipped; otherwise the value would be flipped by both. A null or false
    /// value becomes true, and true becomes false.
    /// </summary>
    private void VisibilityCheckBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.CheckBox checkBox || checkBox.DataContext is not ChannelTreeRow row) return;
        row.IsVisible = row.IsVisible != true;
        RefreshProjection();
        checkBox.Focus();
        e.Handled = true;
    }

    private void ChannelAction_Click(object sender, RoutedEventArgs e)
    {
        // Tags starting with "Presentation" go to the presentation-edit handler; any other tag
        // must parse as ChannelAction. Unknown tags do nothing and report nothing.
        if (sender is not MenuItem { Tag: string action } || _document is null) return;
        if (action.StartsWith("Presentation", StringComparison.Ordinal))
        {
            PresentationAction_Click(sender, e);
            return;
        }
        if (!Enum.TryParse<ChannelAction>(action, out var parsed)) return;

        var (handled, changed, requiresSelectionSync, message) = ExecutePresentationTreeAction(parsed);
        // The grid is rebuilt only after a real change, and focus then returns to the context row.
        if (changed)
        {
            RefreshProjection();
            FocusPresentation(_contextPresentationId);
        }
        if (requiresSelectionSync)
        {
            ChannelSelectionChanged?.Invoke(this, EventArgs.Empty);
        }
        // Reports Info when the action was done or was already in effect, and Warning when it was
        // unavailable.
        StatusReported?.Invoke(this, handled ? WorkspaceStatus.Info(message) : WorkspaceStatus.Warning(message));
    }

    /// <summary>
    /// Runs one tree action against presentation state. It returns whether the action applied or
    /// was available, whether state changed, whether listeners must resync selection, and the
    /// status text.
    /// </summary>
    private (bool Handled, bool Changed, bool RequiresSelectionSync, string Message) ExecutePresentationTreeAction(ChannelAction action)
    {
        var state = _document!.State.Presentations;
        var context = _contextPresentationId;
        // Copied before any change, so "selected" actions work on the selection as it stood when
        // the menu was used.
        var selected = state.SelectedItems.ToArray();
        var changed = action switch
        {
            ChannelAction.ShowAll => state.SetVisibility(state.AllItemIds(), true),
            ChannelAction.HideAll => state.SetVisibility(state.AllItemIds(), false),
            ChannelAction.InvertVisibility => state.InvertVisibility(),
            ChannelAction.ShowOnly when context is { } id && IsPlottableContext(id) => state.ShowOnly(id),
            ChannelAction.ShowSelected => state.SetVisibility(selected, true),
            ChannelAction.HideSelected => state.SetVisibility(selected, false),
            ChannelAction.ShowOnlySelected => state.ShowOnly(selected),
            ChannelAction.SelectAll => state.SetSelected(state.AllItemIds()),
            ChannelAction.ClearSelection => state.SetSelected(Array.Empty<PresentationItemId>()),
            ChannelAction.SelectVisible => state.SetSelected(state.AllItemIds().Where(id => state.GetVisibility(id) == true)),
            ChannelAction.Pin when context is { } id && IsPlottableContext(id) => state.Pin(id),
            ChannelAction.Unpin when context is { } id && IsPlottableContext(id) => state.Unpin(id),
            ChannelAction.MoveUp when context is { } id && IsPlottableContext(id) => state.MoveUp(id),
            ChannelAction.MoveDown when context is { } id && IsPlottableContext(id) => state.MoveDown(id),
            ChannelAction.MoveToTop when context is { } id && IsPlottableContext(id) => state.MoveToTop(id),
            _ => false,
        };

        // Visibility, pin and order changes need the channel state's visible set recomputed and a
        // redraw; the three selection actions skip this.
        var visibilityChanged = changed
            && action is not (ChannelAction.SelectAll or ChannelAction.ClearSelection or ChannelAction.SelectVisible);
        if (visibilityChanged)
        {
            _document.State.Channels.SetVisibleChannels(state.VisibleSourceChannels());
            _channelTable.RequestPresentationRender(_channelTable.Session);
        }
        // "is A or B or C" is a single pattern, so only a real change by one of the three
        // selection actions counts as a selection change.
        var selectionChanged = changed && action is ChannelAction.SelectAll or ChannelAction.ClearSelection or ChannelAction.SelectVisible;
        if (selectionChanged)
        {
            var channels = state.SelectedItems
                .Select(state.GetSourceChannelIndex)
                .Where(i => i.HasValue)
                .Select(i => i!.Value);
            _channelTable.SetSelection(_channelTable.Session, channels);
        }
        // An action that did not change anything is still counted as handled if it is currently
        // available. For example, HideAll with nothing visible is neither changed nor available,
        // so it reports as unavailable.
        var handled = changed || CanExecuteTreeAction(action);
        var message = handled
            ? (changed ? "Channel presentation updated." : "Channel presentation is already in the requested state.")
            : "This action is unavailable for the current presentation row.";
        return (handled, changed, selectionChanged && changed, message);
    }

    /// <summary>
    /// Says whether an action would currently do anything, using the same guards as
    /// ExecutePresentationTreeAction. It drives menu enablement and picks the status text.
    /// </summary>
    private bool CanExecuteTreeAction(ChannelAction action)
    {
        if (_document is null) return false;
        var state = _document.State.Presentations;
        var context = _contextPresentationId;
        var all = state.AllItemIds();
        var selected = state.SelectedItems;
        // Visibility is a nullable value: "== true" counts only items that are really visible, and
        // "!= true" treats unknown as needing to be shown.
        var visible = all.Where(id => state.GetVisibility(id) == true).ToHashSet();
        return action switch
        {
            ChannelAction.ShowAll => all.Any(id => state.GetVisibility(id) != true),
            ChannelAction.HideAll => visible.Count > 0,
            ChannelAction.InvertVisibility => all.Count > 0,
            ChannelAction.ShowOnly when context is { } id => state.Contains(id) && IsPlottableContext(id),
            ChannelAction.ShowSelected => selected.Any(id => state.GetVisibility(id) != true),
            ChannelAction.HideSelected => selected.Any(id => state.GetVisibility(id) != false),
            ChannelAction.ShowOnlySelected => selected.Count > 0,
            ChannelAction.SelectAll => selected.Count != all.Count,
            ChannelAction.ClearSelection => selected.Count > 0,
            ChannelAction.SelectVisible => visible.Count > 0 && !visible.SetEquals(selected),
            ChannelAction.Pin when context is { } id => IsPlottableContext(id) && state.IsTopLevel(id) && !state.IsPinned(id),
            ChannelAction.Unpin when context is { } id => IsPlottableContext(id) && state.IsTopLevel(id) && state.IsPinned(id),
            ChannelAction.MoveUp when context is { } id => IsPlottableContext(id) && state.CanMove(id, -1),
            ChannelAction.MoveDown when context is { } id => IsPlottableContext(id) && state.CanMove(id, 1),
            ChannelAction.MoveToTop when context is { } id => IsPlottableContext(id) && state.CanMove(id, -1),
            _ => false,
        };
    }
    /// <summary>
    /// An item with a source channel is plottable only if the channel table has a row for that
    /// index and the row is not an annotation. An item with no source index, such as a group,
    /// counts as plottable.
    /// </summary>
    private bool IsPlottableContext(PresentationItemId id)
    {
        if (_document is null)
        {
            return false;
        }
        var sourceIndex = _document.State.Presentations.GetSourceChannelIndex(id);
        if (sourceIndex is { } index)
        {
            var row = _channelTable.Rows.FirstOrDefault(candidate => candidate.Index == index);
            return row is not null && !row.IsAnnotation;
        }
        return true;
    }


    private void SignalsGrid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Finds the grid row under the pointer by walking up the visual tree from the clicked
        // element.
        var source = e.OriginalSource as DependencyObject;
        var row = FindAncestor<System.Windows.Controls.DataGridRow>(source)?.Item as ChannelTreeRow;
        if (row is null)
        {
            // A right-click outside every row clears the context, so context-only actions are
            // disabled.
            _contextChannelIndex = null;
            _contextPresentationId = null;
            return;
        }
        _contextChannelIndex = row.SourceIndex;
        _contextPresentationId = row.Id;
        // On a row that is already selected, the menu is opened here and the event marked handled.
        // The grid then does not process the click, and a multi-row selection stays intact for the
        // selected-row actions.
        if (SignalsGrid.SelectedItems.Contains(row))
        {
            e.Handled = true;
            if (ChannelContextMenu is not null)
            {
                ChannelContextMenu.PlacementTarget = SignalsGrid;
                ChannelContextMenu.IsOpen = true;
            }
        }
    }

    private void SignalsGrid_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        // A menu opened by keyboard reports negative cursor coordinates, and the current row then
        // becomes the context.
        if (e.CursorLeft < 0 && e.CursorTop < 0 && SignalsGrid.CurrentItem is ChannelTreeRow current)
        {
            _contextChannelIndex = current.SourceIndex;
            _contextPresentationId = current.Id;
        }
    }

    private void ChannelContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu menu)
        {
            // Menu items are re-enabled on every opening, because state may have changed since the
            // last time.
            RefreshChannelActionMenu(menu.Items);
        }
    }

    private void ChannelActionsMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // The actions submenu always works on the grid's current row, replacing any context left
        // by a right-click.
        _contextChannelIndex = (SignalsGrid.CurrentItem as ChannelTreeRow)?.SourceIndex;
        _contextPresentationId = (SignalsGrid.CurrentItem as ChannelTreeRow)?.Id;
        RefreshChannelActionMenu(ChannelActionsMenu.Items);
    }

    private void RefreshChannelActionMenu(ItemCollection items)
    {
        if (_document is null) return;
        foreach (var item in items)
        {
            // Entries that are not tagged menu items, such as separators, are skipped. Items whose
            // tag neither parses nor starts with "Presentation" keep their enabled state.
            if (item is not MenuItem { Tag: string action } menuItem) continue;
            if (Enum.TryParse<ChannelAction>(action, out var parsed))
            {
                menuItem.IsEnabled = CanExecuteTreeAction(parsed);
                continue;
            }
            if (action.StartsWith("Presentation", StringComparison.Ordinal))
            {
                menuItem.IsEnabled = CanExecutePresentationAction(action);
            }
        }
    }

    /// <summary>
    /// Merge is checked against the grid's selected rows, so hidden selected items are not
    /// included; every other presentation action needs a context row.
    /// </summary>
    private bool CanExecutePresentationAction(string tag)
    {
        if (_document is null)
        {
            return false;
        }
        var state = _document.State.Presentations;
        return tag switch
        {
            "PresentationMerge" => state.CanMerge(SignalsGrid.SelectedItems.OfType<ChannelTreeRow>().Select(row => row.Id).ToArray()),
            "PresentationUnmerge" when _contextPresentationId is { } id => state.Items.Any(item => item.Id == id && item is ChannelPresentationGroup),
            "PresentationRemoveMember" when _contextPresentationId is { } id => state.Items.OfType<ChannelPresentationGroup>().Any(group => group.Children.Any(child => child.Id == id)),
            "PresentationDuplicateChannel" when _contextPresentationId is { } id && IsPlottableContext(id) => state.CanDuplicateChannel(id),
            "PresentationRemoveCopy" when _contextPresentationId is { } id => state.CanRemoveCopy(id),
            "PresentationDuplicateGroup" when _contextPresentationId is { } id => state.CanDuplicateGroup(id),
            "PresentationRemoveGroupCopy" when _contextPresentationId is { } id => state.CanRemoveGroupCopy(id),
            _ => false,
        };
    }

    private void PresentationAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string action } || _document is null)
        {
            return;
        }
        var state = _document.State.Presentations;
        var context = _contextPresentationId;
        // Focus starts on the context row, and each case moves it to the row that should be
        // current after the rebuild.
        var focus = context;
        bool changed;
        var message = "Presentation action is unavailable for the current selection.";
        switch (action)
        {
            case "PresentationMerge":
                // The same visible grid selection that CanExecutePresentationAction checked is
                // merged here.
                var selected = SignalsGrid.SelectedItems.OfType<ChannelTreeRow>().Select(row => row.Id).ToArray();
                changed = state.TryMerge(selected, out var mergedId);
                if (changed)
                {
                    focus = mergedId;
                    message = "Selected channels merged into one chart.";
                }
                break;
            case "PresentationUnmerge" when context is { } groupId:
                // The first child is looked up before Unmerge, because the group no longer exists
                // afterwards; it may be null for an unknown or empty group.
                var firstChild = state.Items.OfType<ChannelPresentationGroup>().FirstOrDefault(item => item.Id == groupId)?.Children.FirstOrDefault()?.Id;
                focus = firstChild;
                changed = state.Unmerge(groupId);
                if (changed)
                {
                    // The dissolved group's collapse entry is removed so its id does not stay in
                    // the document's collapsed set.
                    if (_collapsedPresentationGroups.TryGetValue(_document.Id, out var groups))
                    {
                        groups.Remove(groupId);
                    }
                    message = "Composite chart separated into standalone channels.";
                }
                break;
            case "PresentationRemoveMember" when context is { } memberId:
                changed = state.RemoveFromGroup(memberId);
                focus = memberId;
                if (changed)
                {
                    message = "Channel removed from the composite chart.";
                }
                break;
            case "PresentationDuplicateChannel" when context is { } channelId:
                changed = state.TryDuplicateChannel(channelId, out var copyId);
                if (changed)
                {
                    focus = copyId;
                    message = "Channel presentation duplicated; source data remains shared.";
                }
                break;
            case "PresentationRemoveCopy" when context is { } copyContext:
                // The copy's source channel is found before removal, so focus can move to that
                // channel's canonical presentation; both top-level channels and group children are
                // searched.
                var source = state.Items.SelectMany(PresentationChannels).FirstOrDefault(channel => channel.Id == copyContext);
                changed = state.RemoveCopy(copyContext);
                focus = source is null ? null : state.GetCanonicalItemId(source.SourceChannelIndex);
                if (changed)
                {
                    message = "Duplicate presentation removed; source channel unchanged.";
                }
                break;
            case "PresentationDuplicateGroup" when context is { } duplicateContext:
                changed = state.TryDuplicateGroup(duplicateContext, out var groupCopyId);
                if (changed)
                {
                    focus = groupCopyId;
                    message = "Composite channel group duplicated; source data remains shared.";
                }
                break;
            case "PresentationRemoveGroupCopy" when context is { } removeGroupCopyContext:
                changed = state.RemoveGroupCopy(removeGroupCopyContext);
                if (changed)
                {
                    if (_collapsedPresentationGroups.TryGetValue(_document.Id, out var groups))
                    {
                        groups.Remove(removeGroupCopyContext);
                    }
                    focus = null;
                    message = "Duplicate composite group removed; source channels unchanged.";
                }
                break;
            default:
                changed = false;
                break;
        }

        // Every case leaves the generic message when nothing changed, and a guard miss falls to
        // default, so failures all report the same warning.
        if (!changed)
        {
            StatusReported?.Invoke(this, WorkspaceStatus.Warning(message));
            return;
        }
        // A successful edit recomputes the visible channels, redraws and rebuilds the grid. Focus
        // comes last, so its lookup finds the rebuilt rows.
        _document.State.Channels.SetVisibleChannels(state.VisibleSourceChannels());
        _channelTable.RequestPresentationRender(_channelTable.Session);
        RefreshProjection();
        FocusPresentation(focus);
        StatusReported?.Invoke(this, WorkspaceStatus.Info(message));
    }

    /// <summary>
    /// Moves the current item and scrolls only, without changing selection. A null id, or an id
    /// with no row in the grid, does nothing.
    /// </summary>
    private void FocusPresentation(PresentationItemId? id)
    {
        if (id is null) return;
        if (SignalsGrid.Items.OfType<ChannelTreeRow>().FirstOrDefault(item => item.Id == id) is not { } row) return;
        SignalsGrid.CurrentItem = row;
        SignalsGrid.ScrollIntoView(row);
    }

    /// <summary>
    /// A node is treated as either a single channel or a group; any other node type makes the cast
    /// throw InvalidCastException.
    /// </summary>
    private static IEnumerable<ChannelPresentationChannel> PresentationChannels(ChannelPresentationNode node) =>
        node is ChannelPresentationChannel channel
            ? new[] { channel }
            : ((ChannelPresentationGroup)node).Children;

    private void VisualizationSettingsButton_PreviewMouseLeftButtonDown(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        // The preview event runs before the grid reacts to the click, so the captured state is the
        // selection from before the click.
        if (sender is System.Windows.Controls.Button { DataContext: ChannelTreeRow { IsStyleable: true } })
        {
            _visualizationInvocation = CaptureVisualizationInvocation();
        }
    }

    private void VisualizationSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_document is not { } document
            || sender is not System.Windows.Controls.Button { DataContext: ChannelTreeRow row } || !row.IsStyleable)
        {
            return;
        }

        // With no preview capture, for example when the button is pressed by keyboard, the state
        // is captured now. It is cleared so a later click cannot reuse an old capture.
        var invocation = _visualizationInvocation ?? CaptureVisualizationInvocation();
        _visualizationInvocation = null;
        // Undoes the selection change made by clicking the button's row before the dialog opens.
        // The same state is restored again after the dialog, whether it was cancelled or applied.
        RestoreVisualizationInvocation(invocation);

        var style = document.State.Presentations.GetVisualizationStyle(row.Id);
        var dialog = new ChannelVisualizationSettingsDialog(row.Label, style);
        var owner = System.Windows.Window.GetWindow(this);
        if (owner is not null)
        {
            dialog.Owner = owner;
        }

        if (dialog.ShowDialog() != true || dialog.SelectedStyle is not { } selectedStyle)
        {
            RestoreVisualizationInvocation(invocation);
            return;
        }

        var result = ChannelVisualizationSettingsController.Apply(
            document,
            row.Id,
            selectedStyle);
        // Applied updates the row in place and requests a redraw; Unavailable reports a warning;
        // any other result only restores the captured state.
        if (result == ChannelVisualizationSettingsApplyResult.Applied)
        {
            row.ApplyVisualizationStyle(selectedStyle);
            _channelTable.RequestPresentationRender(_channelTable.Session);
            StatusReported?.Invoke(this, WorkspaceStatus.Info($"Visualization settings updated for {row.Label}."));
        }
        else if (result == ChannelVisualizationSettingsApplyResult.Unavailable)
        {
            StatusReported?.Invoke(this, WorkspaceStatus.Warning("Visualization settings are unavailable for this presentation."));
        }
        RestoreVisualizationInvocation(invocation);
    }

    private VisualizationInvocationState CaptureVisualizationInvocation()
    {
        var presentations = _document!.State.Presentations;
        var selected = presentations.SelectedItems.ToArray();
        var activeChannel = _document.State.Channels.ActiveChannelIndex;
        // The active member is preferred over the active row, so activation of a member inside a
        // group is restored exactly.
        var activePresentation = presentations.ActiveMemberId ?? presentations.ActiveRowId;
        return new(
            selected,
            activeChannel,
            activePresentation,
            (SignalsGrid.CurrentItem as ChannelTreeRow)?.Id);
    }

    private void RestoreVisualizationInvocation(VisualizationInvocationState invocation)
    {
        if (_document is null)
        {
            return;
        }

        var presentations = _document.State.Presentations;
        // Restores in this order: presentation selection, channel-table selection, active channel,
        // active presentation, then the grid under the sync flag.
        presentations.SetSelected(invocation.SelectedPresentationIds);
        _channelTable.SetSelection(
            _channelTable.Session,
            invocation.SelectedPresentationIds.Select(presentations.GetSourceChannelIndex)
                .Where(index => index.HasValue)
                .Select(index => index!.Value));
        _channelTable.SetActiveChannel(_channelTable.Session, invocation.ActiveSourceChannelIndex);
        // Activation is skipped if the item was removed while the dialog was open.
        if (invocation.ActivePresentationId is { } activePresentation && presentations.Contains(activePresentation))
        {
            presentations.Activate(activePresentation);
        }

        _syncingChannelSelection = true;
        try
        {
            RestoreVisibleSelection();
            if (invocation.CurrentPresentationId is { } current
                && SignalsGrid.Items.OfType<ChannelTreeRow>().FirstOrDefault(candidate => candidate.Id == current)
                    is { } currentRow)
            {
                SignalsGrid.CurrentItem = currentRow;
            }
        }
        finally
        {
            _syncingChannelSelection = false;
        }
    }


    private void SignalsGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Space toggles visibility, Left and Right collapse and expand groups, and Left on a group
        // member moves to its parent group.
        if (_document is null || SignalsGrid.CurrentItem is not ChannelTreeRow current) return;
        if (e.Key == System.Windows.Input.Key.Space)
        {
            current.IsVisible = current.IsVisible != true;
            RefreshProjection();
            e.Handled = true;
            return;
        }
        if (e.Key == System.Windows.Input.Key.Left && current.IsGroup && current.IsExpanded)
        {
            SetGroupCollapsed(current.Id, true);
            e.Handled = true;
            return;
        }
        if (e.Key == System.Windows.Input.Key.Right && current.IsGroup && !current.IsExpanded)
        {
            SetGroupCollapsed(current.Id, false);
            e.Handled = true;
            return;
        }
        if (e.Key == System.Windows.Input.Key.Left && current.Kind == ChannelTreeRowKind.GroupMember)
        {
            var rows = SignalsGrid.Items.OfType<ChannelTreeRow>().ToList();
            // The parent is the nearest group row above the current row in grid order. For rows
            // [G1, a, b, G2, c] with c current, the result is G2.
            var parent = rows.Take(rows.IndexOf(current)).LastOrDefault(row => row.IsGroup);
            if (parent is not null)
            {
                SignalsGrid.CurrentItem = parent;
                SignalsGrid.ScrollIntoView(parent);
                e.Handled = true;
            }
        }
    }

    private void TreeIndicator_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ChannelTreeRow row } && row.IsGroup)
        {
            // Toggles the group: an expanded group becomes collapsed, and a collapsed one expands.
            SetGroupCollapsed(row.Id, row.IsExpanded);
        }
    }

    private void SetGroupCollapsed(PresentationItemId id, bool collapsed)
    {
        if (_document is null) return;
        // Creates the document's collapsed set on first use; the change takes effect through the
        // rebuild at the end.
        if (!_collapsedPresentationGroups.TryGetValue(_document.Id, out var set))
        {
            _collapsedPresentationGroups[_document.Id] = set = new HashSet<PresentationItemId>();
        }
        if (collapsed)
        {
            set.Add(id);
        }
        else
        {
            set.Remove(id);
        }
        RefreshProjection();
    }


    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        // Starts with the node itself, then climbs visual parents; returns null if no ancestor of
        // type T exists.
        for (var current = node; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }
        return null;
    }

    private static string? SelectedTag(System.Windows.Controls.ComboBox combo) =>
        (combo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;

    private static void SelectComboByTag(System.Windows.Controls.ComboBox combo, string tag)
    {
        // Selects the first item with a matching tag; if none matches, the current selection is
        // left as it is.
        foreach (var item in combo.Items.OfType<System.Windows.Controls.ComboBoxItem>())
        {
            if ((item.Tag as string) == tag)
            {
                combo.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Callers set _syncingChannelSelection first. The grid's current item becomes the last row
    /// showing the active channel, or null if no row does.
    /// </summary>
    private void RestoreVisibleSelection()
    {
        if (_document is null) return;
        var state = _document.State;
        SignalsGrid.SelectedItems.Clear();
        ChannelTreeRow? currentRow = null;
        foreach (var row in SignalsGrid.Items.OfType<ChannelTreeRow>())
        {
            if (state.Presentations.IsSelected(row.Id))
            {
                SignalsGrid.SelectedItems.Add(row);
            }
            if (row.SourceIndex is { } sourceIndex && sourceIndex == state.Channels.ActiveChannelIndex)
            {
                currentRow = row;
            }
        }
        SignalsGrid.CurrentItem = currentRow;
    }
}
