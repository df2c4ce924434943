/*
 * Connects a channel table UI to the view state of a bound RecordingDocument. That state covers
 * visibility, selection, the active channel, pinning and row order, amplitude scale, and metadata
 * inspection. Each public query and command takes a session number, and Bind and Unbind advance
 * that number, so a caller holding an older one gets false, Unavailable or Disabled instead of
 * touching the current document. Rows are a snapshot in effective order built by RebuildRows.
 * State changes notify rows through RaiseVisibilityChanged and RaiseSelectionChanged, and the
 * render callback runs only when drawn output is affected. Execute dispatches toolbar actions to
 * ApplyVisibleSet, SetSelection or Order and wraps the outcome in a ChannelActionResult, while
 * CanExecute evaluates per-action conditions for enablement.
 */
namespace EDFStudio.App.ViewModels;

using EDFStudio.Core.Edf;
using EDFStudio.Core.Workspace;

/// <summary>Drives channel visibility, selection, presentation scaling, and the inspector.</summary>
public sealed class ChannelTableController
{
    /// <summary>
    /// Render invalidation callback, invoked only after changes to visibility, to the order of a
    /// visible channel, to the scale of a visible target, or by an explicit presentation request;
    /// selection changes never call it.
    /// </summary>
    private readonly Action _requestRender;
    private RecordingDocument? _document;
    /// <summary>
    /// Session counter that Bind and Unbind increment and nothing resets, so rebinding even the
    /// same document invalidates every session number handed out earlier.
    /// </summary>
    private int _session;
    /// <summary>
    /// Row snapshot; it is the empty list whenever no document is bound.
    /// </summary>
    private IReadOnlyList<ChannelRow> _rows = [];

    /// <summary>Creates a controller around the render invalidation callback.</summary>
    public ChannelTableController(Action requestRender)
    {
        _requestRender = requestRender ?? throw new ArgumentNullException(nameof(requestRender));
    }

    /// <summary>Gets the bound document, if any.</summary>
    public RecordingDocument? Document => _document;

    /// <summary>Gets the active binding session; advances on bind and unbind.</summary>
    public int Session => _session;

    /// <summary>Gets the effective-order rows for the active session.</summary>
    public IReadOnlyList<ChannelRow> Rows => _rows;

    /// <summary>Binds a document and creates a fresh effective-order row snapshot.</summary>
    public void Bind(RecordingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
        // The counter is incremented before RebuildRows so the new rows capture the new session,
        // while rows from the previous binding stop passing IsCurrent.
        _session++;
        RebuildRows();
    }

    /// <summary>Rebuilds rows after a viewer-only order change, keeping the session valid.</summary>
    public void RebuildRows()
    {
        if (_document is null)
        {
            _rows = [];      // RebuildRows must not leave rows from a previous document visible
            return;
        }

        // Captured once so every row built in this pass carries the same session; a reorder
        // rebuild leaves the counter alone, so the new rows stay current.
        int session = _session;
        // ToDictionary throws if two channels share an Index. Order entries with no matching
        // channel are dropped, so channels 0,1,2 with effective order [2,5,0,1] yield rows 2,0,1.
        Dictionary<int, ChannelMetadata> byIndex = _document.Channels.ToDictionary(static c => c.Index);
        _rows = _document.State.ChannelOrder.EffectiveOrder
            .Where(byIndex.ContainsKey)
            .Select(i => new ChannelRow(byIndex[i], this, session)).ToList();
    }

    /// <summary>Clears the active session and all rows.</summary>
    public void Unbind()
    {
        _document = null;
        _session++;
        _rows = [];
    }

    /// <summary>
    /// A stale number and an unbound controller both read as not current; after Unbind the counter
    /// has moved, so no previously issued number matches.
    /// </summary>
    private bool IsCurrent(int session) => _document is not null && session == _session;

    /// <summary>
    /// Linear search that returns null for a channel absent from the effective order, which is why
    /// callers use the null-conditional call.
    /// </summary>
    private ChannelRow? RowFor(int index)
        => _rows.FirstOrDefault(r => r.Index == index);

    /// <summary>Queries visibility through the state; stale sessions read as false.</summary>
    public bool IsVisible(int session, int index)
        => IsCurrent(session) && _document!.State.Channels.IsVisible(index);

    /// <summary>Queries selection through the state; stale sessions read as false.</summary>
    public bool IsSelected(int session, int index)
        => IsCurrent(session) && _document!.State.Channels.IsSelected(index);

    /// <summary>Applies one checkbox toggle to state and requests a render when it changed.</summary>
    /// <returns><c>true</c> when the request was accepted.</returns>
    public bool SetVisible(int session, int index, bool visible)
    {
        // Because || short-circuits, _document is dereferenced only after IsCurrent has confirmed
        // it is non-null.
        if (!IsCurrent(session) || index < 0 || index >= _document!.Channels.Count)
        {
            return false;
        }

        ChannelViewState state = _document!.State.Channels;
        // Showing an annotation is refused without mutating state, but the row is still notified
        // so a bound checkbox re-reads the state and drops back to unchecked.
        if (visible && _document.Channels[index].IsAnnotation)
        {
            // Annotations have no signal channel traces; keep them hidden.
            RowFor(index)?.RaiseVisibilityChanged();
            return false;
        }

        // Requesting the current state is a no-op: no row event, no render, and a false return.
        if (state.IsVisible(index) == visible)
        {
            return false;
        }

        // State is mutated before the row event so handlers read the new value, and the render is
        // requested last.
        state.SetVisible(index, visible);
        RowFor(index)?.RaiseVisibilityChanged();
        _requestRender();
        return true;
    }

    /// <summary>
    /// Requests a render for a presentation edit that did NOT mutate channel visibility (a
    /// same-visibility row move / reorder). Returns <c>false</c> for a stale session.
    /// </summary>
    public bool RequestPresentationRender(int session)
    {
        if (!IsCurrent(session))
        {
            return false;
        }

        _requestRender();
        return true;
    }

    /// <summary>Replaces the selection with valid, distinct, canonically ordered indices.</summary>
    /// <returns><c>true</c> when the selection changed.</returns>
    public bool SetSelection(int session, IEnumerable<int> indices)
    {
        if (!IsCurrent(session))
        {
            return false;
        }

        ChannelViewState state = _document!.State.Channels;
        // Invalid and duplicate indices are dropped silently; with four channels, [3, -1, 3, 1,
        // 99] becomes [1, 3], and an all-invalid input clears the selection.
        List<int> normalized = indices
            .Where(i => i >= 0 && i < state.ChannelCount)
            .Distinct()
            .OrderBy(i => i)
            .ToList();

        // SequenceEqual is order-sensitive, so an equal set stored in a different order counts as
        // a change and is rewritten in ascending order.
        if (state.SelectedChannels.SequenceEqual(normalized))
        {
            return false;
        }

        state.SetSelection(normalized);
        // Every row is notified because any row may have flipped. No render is requested, since
        // selection does not affect the trace drawing.
        foreach (ChannelRow row in _rows)
        {
            row.RaiseSelectionChanged();
        }

        return true;
    }

    /// <summary>Makes one row active without changing selection, clamping invalid indices.</summary>
    /// <returns><c>true</c> when the active channel changed.</returns>
    public bool SetActiveChannel(int session, int? index)
    {
        if (!IsCurrent(session))
        {
            return false;
        }

        ChannelViewState state = _document!.State.Channels;
        int? prior = state.ActiveChannelIndex;
        // A null, negative or too-large index clears the active channel instead of keeping the
        // prior one; with five channels, index 7 clears it.
        if (index is >= 0 and var value && value < state.ChannelCount)
        {
            state.SetActiveChannel(value);
        }
        else
        {
            state.ClearActiveChannel();
        }

        bool changed = state.ActiveChannelIndex != prior;
        // ActivateSource runs even when the active index did not change, so presentation state
        // catches up, and its own report of a change also makes the method return true.
        bool rowChanged = _document.State.Presentations.ActivateSource(state.ActiveChannelIndex);
        return changed || rowChanged;
    }

    /// <summary>Selects exactly one row and makes it the convenience active channel.</summary>
    public bool SelectSingleAndActivate(int session, int index)
    {
        // Validation happens here because SetSelection would filter an invalid index down to an
        // empty selection and SetActiveChannel would clear the active channel, so a bad index
        // would otherwise wipe both.
        if (!IsCurrent(session) || index < 0 || index >= _document!.State.Channels.ChannelCount)
        {
            return false;
        }

        // Both calls run unconditionally before combining, so a selection change cannot
        // short-circuit the activation.
        bool selected = SetSelection(session, [index]);
        bool active = SetActiveChannel(session, index);
        return selected || active;
    }

    /// <summary>
    /// Ascending indices of non-annotation channels; empty when no document is bound.
    /// </summary>
    private IReadOnlyList<int> OrdinaryIndices()
        => _document?.Channels
            .Where(c => !c.IsAnnotation)
            .Select(static c => c.Index)
            .OrderBy(static i => i)
            .ToList() ?? [];

    /// <summary>
    /// The null-forgiving dereference is only valid while bound; every caller sits behind an
    /// IsCurrent check.
    /// </summary>
    private ChannelViewState State => _document!.State.Channels;

    private void RaiseAllVisibilityChanged()
    {
        foreach (ChannelRow row in _rows)
        {
            row.RaiseVisibilityChanged();
        }
    }

    /// <summary>Sets the visible ordinary set; returns <c>true</c> when it changed.</summary>
    private bool ApplyVisibleSet(IEnumerable<int> target)
    {
        // No range filtering happens here, so callers pass only indices taken from the document or
        // its state. The target is de-duplicated and sorted so it compares against the stored
        // visible list in the same canonical order.
        List<int> normalized = target.Distinct().OrderBy(static i => i).ToList();
        if (State.VisibleChannels.SequenceEqual(normalized))
        {
            return false;
        }

        // Every row is notified because a set replacement can flip any row, and a single render
        // covers the whole batch.
        State.SetVisibleChannels(normalized);
        RaiseAllVisibilityChanged();
        _requestRender();
        return true;
    }

    /// <summary>Whether an action can run now (drives toolbar/menu enablement).</summary>
    public bool CanExecute(int session, ChannelAction action, int? contextIndex = null)
    {
        if (!IsCurrent(session))
        {
            return false;
        }

        IReadOnlyList<int> ordinary = OrdinaryIndices();
        IReadOnlyList<int> visible = State.VisibleChannels;
        IReadOnlyList<int> selected = State.SelectedChannels;
        // Annotations are excluded because the visibility actions never show them as waveforms.
        List<int> selectedOrdinary = [.. selected.Where(i => !_document!.Channels[i].IsAnnotation)];

        // Conditions mirror Execute's outcomes. ShowOnlySelected is enabled unless the visible
        // list already equals the sorted ordinary selection. SelectVisible is enabled unless the
        // selection already equals the visible ordinary list. Move checks look only within the
        // channel's pinned or unpinned group. ShowOnly checks only that the target is a valid
        // signal row, so it can be enabled when Execute will report no change.
        return action switch
        {
            ChannelAction.ShowAll => ordinary.Count > 0 && !ordinary.All(State.IsVisible),
            ChannelAction.HideAll => visible.Count > 0,
            ChannelAction.InvertVisibility => ordinary.Count > 0,
            ChannelAction.ShowOnly => contextIndex is >= 0 and var i && i < State.ChannelCount
                                       && !_document!.Channels[i].IsAnnotation,
            ChannelAction.ShowSelected => selectedOrdinary.Count > 0
                                          && selectedOrdinary.Any(i => !State.IsVisible(i)),
            ChannelAction.HideSelected => selectedOrdinary.Any(State.IsVisible),
            ChannelAction.ShowOnlySelected => selectedOrdinary.Count > 0
                                              && !visible.SequenceEqual(selectedOrdinary.OrderBy(i => i)),
            ChannelAction.SelectAll => State.ChannelCount > 0 && selected.Count != State.ChannelCount,
            ChannelAction.ClearSelection => selected.Count > 0,
            ChannelAction.SelectVisible => VisibleOrdinary().Count > 0
                                           && !selected.SequenceEqual(VisibleOrdinary()),
            ChannelAction.Pin => IsValidContext(contextIndex, out int pin)
                                 && !_document!.State.ChannelOrder.IsPinned(pin),
            ChannelAction.Unpin => IsValidContext(contextIndex, out int unpin)
                                   && _document!.State.ChannelOrder.IsPinned(unpin),
            ChannelAction.MoveUp => IsValidContext(contextIndex, out int up) && CanMove(up, -1),
            ChannelAction.MoveDown => IsValidContext(contextIndex, out int down) && CanMove(down, +1),
            ChannelAction.MoveToTop => IsValidContext(contextIndex, out int top) && CanMoveToTop(top),
            _ => false,
        };
    }

    private bool IsValidContext(int? contextIndex, out int index)
    {
        // The out value is set to -1 for null so it is always assigned; callers read it only when
        // the method returns true.
        index = contextIndex ?? -1;
        return contextIndex is >= 0 and var i && i < State.ChannelCount;
    }

    private bool CanMove(int index, int delta)
    {
        ChannelOrderState order = _document!.State.ChannelOrder;
        // A channel moves only within its own group. For unpinned [4,1,6], channel 1 with delta -1
        // gives position 1 and target 0, so the move is allowed; channel 4 with delta -1 gives
        // target -1, so it is not.
        IReadOnlyList<int> group = order.IsPinned(index) ? order.PinnedChannels : order.UnpinnedChannels;
        // IndexOf returns -1 when the channel is missing from its group, and the position >= 0
        // test then rejects the move.
        int position = group.ToList().IndexOf(index);
        int target = position + delta;
        return position >= 0 && target >= 0 && target < group.Count;
    }

    private bool CanMoveToTop(int index)
    {
        ChannelOrderState order = _document!.State.ChannelOrder;
        IReadOnlyList<int> group = order.IsPinned(index) ? order.PinnedChannels : order.UnpinnedChannels;
        // Moving to the top is allowed when the group is non-empty and the channel is not already
        // first; for pinned [3,0], channel 0 can move and channel 3 cannot.
        return group.Count > 0 && group[0] != index;
    }

    private IReadOnlyList<int> VisibleOrdinary()
        => [.. State.VisibleChannels.Where(i => !_document!.Channels[i].IsAnnotation).OrderBy(static i => i)];

    /// <summary>Executes an action; a no-op reports the precise reason, never a false change.</summary>
    public ChannelActionResult Execute(int session, ChannelAction action, int? contextIndex = null)
    {
        // A stale session reports zero visible and zero selected channels instead of the counts of
        // whatever document is bound now.
        if (!IsCurrent(session))
        {
            return ChannelActionResult.Unavailable("No active recording.", 0, 0);
        }

        // InvertVisibility makes visible exactly the ordinary channels that were hidden, so
        // visible [1] among ordinary [0,1,2] becomes [0,2]. ShowSelected adds the ordinary
        // selection to the visible set, and HideSelected removes the whole selection. SelectAll
        // covers every channel, annotations included.
        return action switch
        {
            ChannelAction.ShowAll => Visibility(ApplyVisibleSet(OrdinaryIndices()), "already visible"),
            ChannelAction.HideAll => Visibility(ApplyVisibleSet([]), "no channels visible"),
            ChannelAction.InvertVisibility => Visibility(
                ApplyVisibleSet(OrdinaryIndices().Where(i => !State.IsVisible(i))), "unchanged"),
            ChannelAction.ShowOnly => ShowOnly(contextIndex),
            ChannelAction.ShowSelected => Visibility(
                ApplyVisibleSet(State.VisibleChannels.Concat(SelectedOrdinary())), "unchanged"),
            ChannelAction.HideSelected => Visibility(
                ApplyVisibleSet(State.VisibleChannels.Except(State.SelectedChannels)), "unchanged"),
            ChannelAction.ShowOnlySelected => ShowOnlySelected(),
            ChannelAction.SelectAll => Selection(SetSelection(session, Enumerable.Range(0, State.ChannelCount))),
            ChannelAction.ClearSelection => Selection(SetSelection(session, [])),
            ChannelAction.SelectVisible => Selection(SetSelection(session, VisibleOrdinary())),
            ChannelAction.Pin => Order(contextIndex, o => o.Pin(contextIndex!.Value)),
            ChannelAction.Unpin => Order(contextIndex, o => o.Unpin(contextIndex!.Value)),
            ChannelAction.MoveUp => Order(contextIndex, o => o.MoveUp(contextIndex!.Value)),
            ChannelAction.MoveDown => Order(contextIndex, o => o.MoveDown(contextIndex!.Value)),
            ChannelAction.MoveToTop => Order(contextIndex, o => o.MoveToTop(contextIndex!.Value)),
            _ => ChannelActionResult.Unavailable("Unknown action.", VisibleCount, SelectedCount),
        };
    }

    /// <summary>Queries one row's pinned state; stale sessions read as false.</summary>
    public bool IsPinned(int session, int index)
        => IsCurrent(session) && _document!.State.ChannelOrder.IsPinned(index);

    private ChannelActionResult Order(int? contextIndex, Func<ChannelOrderState, bool> op)
    {
        // The index is validated here before op runs, which is what makes the contextIndex!.Value
        // dereference inside each lambda sound.
        if (contextIndex is not { } index || index < 0 || index >= State.ChannelCount)
        {
            return ChannelActionResult.OrderUnavailable(
                "Select a channel row first.", VisibleCount, SelectedCount);
        }

        if (op(_document!.State.ChannelOrder))
        {
            // Rows are rebuilt so the table shows the new effective order; the session is
            // unchanged, so the rebuilt rows stay current.
            RebuildRows();
            // Order is a render-sensitive viewer presentation fact for a visible channel.
            bool rendered = _document.State.Channels.IsVisible(index);
            // Moving or pinning a hidden channel changes only the table, so a render is requested
            // only for a visible channel.
            if (rendered)
            {
                _requestRender();
            }

            return ChannelActionResult.OrderApplied(
                true,
                rendered,
                VisibleCount,
                SelectedCount,
                $"Channel order updated ({_document.State.ChannelOrder.PinnedChannels.Count} pinned).");
        }

        return ChannelActionResult.OrderApplied(
            false, false, VisibleCount, SelectedCount, "Channel order unchanged.");
    }

    private List<int> SelectedOrdinary()
        => [.. State.SelectedChannels.Where(i => !_document!.Channels[i].IsAnnotation)];

    /// <summary>
    /// Counts fall back to 0 when unbound so result messages can be built in any state.
    /// </summary>
    private int VisibleCount => _document?.State.Channels.VisibleChannels.Count ?? 0;

    private int SelectedCount => _document?.State.Channels.SelectedChannels.Count ?? 0;

    private ChannelActionResult ShowOnly(int? contextIndex)
    {
        if (contextIndex is not { } index || index < 0 || index >= State.ChannelCount)
        {
            return ChannelActionResult.Unavailable(
                "Select a signal channel row first.", VisibleCount, SelectedCount);
        }

        if (_document!.Channels[index].IsAnnotation)
        {
            return ChannelActionResult.Unavailable(
                "Annotation channels cannot be shown as waveforms.", VisibleCount, SelectedCount);
        }

        // Visible [0,2] with ShowOnly on 2 becomes [2] and reports a change; with visible already
        // [2], the unchanged message is used instead.
        bool changed = ApplyVisibleSet([index]);
        string label = Short(_document.Channels[index].Label);
        string message = changed ? $"Only {label} is visible." : $"Visibility unchanged: only {label} is visible.";
        return ChannelActionResult.Applied(changed, changed, false, VisibleCount, SelectedCount, message);
    }

    private ChannelActionResult ShowOnlySelected()
    {
        // A selection made only of annotation channels counts as empty here, so the action reports
        // Unavailable instead of hiding every channel.
        List<int> selected = SelectedOrdinary();
        if (selected.Count == 0)
        {
            return ChannelActionResult.Unavailable(
                "No ordinary signal channels are selected.", VisibleCount, SelectedCount);
        }

        bool changed = ApplyVisibleSet(selected);
        return Visibility(changed, "unchanged");
    }

    private ChannelActionResult Visibility(bool changed, string noopHint)
    {
        // With one visible channel and none selected, the message reads "1 channel visible; 0
        // selected."
        string message = changed
            ? $"{VisibleCount} channel{Plural(VisibleCount)} visible; {SelectedCount} selected."
            : $"Visibility unchanged: {noopHint}.";
        return ChannelActionResult.Applied(changed, changed, false, VisibleCount, SelectedCount, message);
    }

    private ChannelActionResult Selection(bool changed)
    {
        string message = changed
            ? $"{SelectedCount} row{Plural(SelectedCount)} selected; {VisibleCount} visible."
            : "Selection unchanged.";
        return ChannelActionResult.Applied(changed, false, true, VisibleCount, SelectedCount, message);
    }

    /// <summary>
    /// Returns the plural suffix, which is empty only for exactly one; zero takes "s".
    /// </summary>
    private static string Plural(int n) => n == 1 ? string.Empty : "s";

    private static string Short(string label)
    {
        string text = (label ?? string.Empty).Trim();
        // A null label becomes empty. Text over 24 characters is cut to 23 characters plus an
        // ellipsis, so a 30-character label becomes 24 characters.
        return text.Length > 24 ? text[..23] + "…" : text;
    }

    private ChannelPresentationState PresentationScale => _document!.State.Presentations;

    private EDFStudio.Core.Scale.ChannelAmplitudeScale LegacyScale => _document!.State.AmplitudeScale;

    /// <summary>
    /// Prefers the presentation's active source and falls back to the channel state's active index
    /// when the presentation has none.
    /// </summary>
    private int? ActiveIndex => PresentationScale.ActiveSourceChannelIndex ?? _document?.State.Channels.ActiveChannelIndex;

    private void EnsurePresentationActive()
    {
        int? active = _document?.State.Channels.ActiveChannelIndex;
        // ActivateSource runs only when the two active indices differ, so the presentation's
        // active row follows the channel state's active channel.
        if (active != PresentationScale.ActiveSourceChannelIndex)
        {
            PresentationScale.ActivateSource(active);
        }
    }

    private ChannelPresentationNode? ActivePresentationRow()
    {
        EnsurePresentationActive();
        if (PresentationScale.ActiveRowId is not { } id)
        {
            return null;
        }

        // Returns null when the active row id matches no item.
        return PresentationScale.Items.FirstOrDefault(item => item.Id == id);
    }

    private bool IsLegacyScaleTarget(ChannelPresentationNode row)
        => row is ChannelPresentationChannel { IsCanonical: true };

    /// <summary>Scale editor model for the active channel (disabled when nothing applicable).</summary>
    public ChannelScaleEditor GetScaleEditor(int session)
    {
        if (!IsCurrent(session))
        {
            return ChannelScaleEditor.Disabled("No active recording.");
        }

        // Fetching the row first synchronizes the presentation source, so ActiveIndex read
        // afterwards reflects the current active channel.
        ChannelPresentationNode? row = ActivePresentationRow();
        if (row is null || ActiveIndex is not { } index)
        {
            return ChannelScaleEditor.Disabled("Select a channel or composite chart to edit its scale.");
        }

        if (_document!.Channels[index].IsAnnotation)
        {
            return ChannelScaleEditor.Disabled("Annotation channels have no amplitude scale.");
        }

        string? unit = PresentationScale.UnitFor(row.Id);
        if (IsLegacyScaleTarget(row))
        {
            EDFStudio.Core.Scale.AmplitudeScaleCoupling legacy = LegacyScale.Coupling;
            EDFStudio.Core.Scale.ChannelScaleSetting setting = PresentationScale.GetScaleSetting(row.Id);
            // A shared target needs both shared coupling and a unit group key for the channel. The
            // label then names the unit, such as "All uV channels", or uses "?" when the unit is
            // blank.
            bool sharedTarget = legacy == EDFStudio.Core.Scale.AmplitudeScaleCoupling.SharedByPhysicalDimension
                                && LegacyScale.UnitGroupKey(index) is not null;
            return ChannelScaleEditor.Enabled(
                sharedTarget ? $"All {(string.IsNullOrWhiteSpace(unit) ? "?" : unit.Trim())} channels" : Short(_document.Channels[index].Label),
                unit, legacy,
                setting.Mode, setting.ManualRange, sharedTarget);
        }

        // For non-legacy rows the coupling is implied by the row type: groups are shared by
        // physical dimension and channels are independent, and the last argument is true only for
        // groups.
        EDFStudio.Core.Scale.ChannelScaleSetting presentation = PresentationScale.GetScaleSetting(row.Id);
        return ChannelScaleEditor.Enabled(
            row is ChannelPresentationGroup group ? $"{Short(group.DisplayName)} ({group.Children.Count} channels)" : Short(_document.Channels[index].Label),
            unit,
            row is ChannelPresentationGroup
                ? EDFStudio.Core.Scale.AmplitudeScaleCoupling.SharedByPhysicalDimension
                : EDFStudio.Core.Scale.AmplitudeScaleCoupling.Independent,
            presentation.Mode,
            presentation.ManualRange,
            row is ChannelPresentationGroup);
    }

    /// <summary>Sets the persisted scale-coupling mode for the active channel's unit.</summary>
    public EDFStudio.Core.Scale.ScaleUpdateResult SetScaleCoupling(
        int session,
        EDFStudio.Core.Scale.AmplitudeScaleCoupling coupling)
    {
        if (!IsCurrent(session))
        {
            return EDFStudio.Core.Scale.ScaleUpdateResult.Fail("No active recording.");
        }

        ChannelPresentationNode? row = ActivePresentationRow();
        if (row is null)
        {
            return EDFStudio.Core.Scale.ScaleUpdateResult.Fail("Select a channel first.");
        }

        if (!IsLegacyScaleTarget(row))
        {
            // Non-legacy rows cannot change coupling. A request matching the implied coupling
            // succeeds as no change, and any other request fails.
            EDFStudio.Core.Scale.AmplitudeScaleCoupling expected = row is ChannelPresentationGroup
                ? EDFStudio.Core.Scale.AmplitudeScaleCoupling.SharedByPhysicalDimension
                : EDFStudio.Core.Scale.AmplitudeScaleCoupling.Independent;
            return coupling == expected
                ? EDFStudio.Core.Scale.ScaleUpdateResult.Ok(false)
                : EDFStudio.Core.Scale.ScaleUpdateResult.Fail("Scale coupling is determined by the selected presentation row.");
        }

        EDFStudio.Core.Scale.ScaleUpdateResult result = LegacyScale.SetCoupling(coupling);
        if (result.Changed && ActiveIndex is { } index)
        {
            // A render is needed only if some visible channel uses this scale. Under the new
            // shared coupling that is any visible channel in the active channel's unit group;
            // otherwise it is the active channel itself.
            bool consumes = _document!.State.Channels.VisibleChannels.Any(
                visible => coupling == EDFStudio.Core.Scale.AmplitudeScaleCoupling.SharedByPhysicalDimension
                    ? LegacyScale.UnitGroupKey(visible) == LegacyScale.UnitGroupKey(index)
                    : visible == index);
            if (consumes)
            {
                _requestRender();
            }
        }

        return result;
    }

    /// <summary>Fits the active channel's stored range to its visible data.</summary>
    public EDFStudio.Core.Scale.ScaleUpdateResult SetActiveChannelAutomatic(int session)
        => ApplyActivePresentationScale(session, true, 0, 0);

    /// <summary>Sets the active channel's stored range to a manual min/max.</summary>
    public EDFStudio.Core.Scale.ScaleUpdateResult SetActiveChannelManual(int session, double minimum, double maximum)
        => ApplyActivePresentationScale(session, false, minimum, maximum);

    private EDFStudio.Core.Scale.ScaleUpdateResult ApplyActivePresentationScale(
        int session,
        bool automatic,
        double minimum,
        double maximum)
    {
        if (!IsCurrent(session))
        {
            return EDFStudio.Core.Scale.ScaleUpdateResult.Fail("No active recording.");
        }

        ChannelPresentationNode? row = ActivePresentationRow();
        if (row is null || ActiveIndex is not { } index)
        {
            return EDFStudio.Core.Scale.ScaleUpdateResult.Fail("Select a channel or composite chart first.");
        }

        if (_document!.Channels[index].IsAnnotation)
        {
            return EDFStudio.Core.Scale.ScaleUpdateResult.Fail("Annotation channels have no amplitude scale.");
        }

        // In automatic mode the minimum and maximum are ignored, which is why
        // SetActiveChannelAutomatic passes zeros.
        EDFStudio.Core.Scale.ScaleUpdateResult result = automatic
            ? EDFStudio.Core.Scale.PresentationAmplitudeScaleCommands.FitVisible(_document, row.Id)
            : EDFStudio.Core.Scale.PresentationAmplitudeScaleCommands.SetManual(_document, row.Id, minimum, maximum);

        // For legacy rows this test uses the same rule as SetScaleCoupling. For presentation rows,
        // a null visibility counts as visible, so only an explicit false suppresses the render.
        bool rowVisible = IsLegacyScaleTarget(row)
            ? (LegacyScale.Coupling == EDFStudio.Core.Scale.AmplitudeScaleCoupling.SharedByPhysicalDimension
               ? _document.State.Channels.VisibleChannels.Any(visible =>
                   LegacyScale.UnitGroupKey(visible) == LegacyScale.UnitGroupKey(index))
               : _document.State.Channels.IsVisible(index))
            : PresentationScale.GetVisibility(row.Id) != false;
        if (result.Changed && rowVisible)
        {
            _requestRender();
        }

        return result;
    }

    /// <summary>Active channel header/label/unit/range for the metadata inspector.</summary>
    public ChannelMetadataInspection GetMetadataInspection(int session)
    {
        if (!IsCurrent(session))
        {
            return ChannelMetadataInspection.EmptyState("No recording is open.");
        }

        EDFStudio.Core.Workspace.ChannelViewState channels = _document!.State.Channels;
        IReadOnlyList<int> selected = channels.SelectedChannels;

        int channelIndex;
        // A single selection wins over the active channel, so selection [3] with active channel 5
        // inspects channel 3. Several selected channels give a count summary, and with no
        // selection the active channel is used.
        if (selected.Count == 1)
        {
            channelIndex = selected[0];
        }
        else if (selected.Count > 1)
        {
            return ChannelMetadataInspection.MultiSelectionState(selected.Count);
        }
        else if (channels.ActiveChannelIndex is { } active)
        {
            channelIndex = active;
        }
        else
        {
            return ChannelMetadataInspection.EmptyState("Select a channel to inspect its metadata.");
        }

        // Guards the indexer below, because the chosen index comes from state and is not
        // range-checked here.
        if (channelIndex < 0 || channelIndex >= _document.Channels.Count)
        {
            return ChannelMetadataInspection.EmptyState("Select a channel to inspect its metadata.");
        }

        return ChannelMetadataInspection.ForChannel(_document.Channels[channelIndex]);
    }
}
