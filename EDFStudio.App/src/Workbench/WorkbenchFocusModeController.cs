using System.Collections.Generic;
using System.Linq;

namespace EDFStudio.App.Workbench;

/// <summary>
/// The object behind the focused reading layout. It does not touch the dock or the
/// layout serializer: it only remembers which panes were visible when focus mode began,
/// hides the visible ones, and on exiting restores every snapshotted pane to the
/// visibility it had on entry. The snapshot is taken from live state on entry and
/// restored verbatim on exit.
/// </summary>
public sealed class WorkbenchFocusModeController
{
    private readonly IWorkbenchHost _host;
    private readonly IReadOnlyList<WorkbenchItemId> _paneIds;

    /// <summary>Visibility captured on entry, one entry per snapshotted pane; null while
    /// focus mode is inactive (or after <see cref="Discard"/> has cleared it).</summary>
    private Dictionary<WorkbenchItemId, bool>? _visibilitySnapshot;

    /// <param name="host">The <see cref="IWorkbenchHost"/> implementation that owns the
    /// dock.</param>
    /// <param name="panes">
    /// The panes focus mode toggles. Defaults to <see cref="WorkbenchToolPane.All"/>.
    /// Items absent from the live host (<see cref="IWorkbenchHost.IsToolPaneRegistered"/>
    /// false) are skipped — they neither throw nor get a snapshot entry.
    /// </param>
    public WorkbenchFocusModeController(IWorkbenchHost host, IEnumerable<WorkbenchToolPane>? panes = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));

        // Collected once into a distinct set of pane ids.
        var source = panes ?? WorkbenchToolPane.All;
        // Distinct matters because the snapshot is keyed by pane id: two placements sharing an id
        // would otherwise be visited twice on entry, and the second read would see the pane
        // already hidden.
        _paneIds = source.Select(pane => pane.ItemId).Distinct().ToArray();
    }

    /// <summary>True while focus mode is active (the snapshot has not been cleared).</summary>
    public bool IsEnabled => _visibilitySnapshot is not null;

    /// <summary>
    /// Drives focus mode on or off, no-oping when already in the requested state — so
    /// callers can call this unconditionally without having to self-guard against
    /// double-entry or a redundant exit.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        // Comparing with IsEnabled, which means the snapshot is non-null, keeps a second Enter
        // from overwriting the snapshot with all-hidden state.
        if (enabled == IsEnabled)
        {
            return;
        }

        if (enabled)
        {
            Enter();
        }
        else
        {
            Restore();
        }
    }

    /// <summary>Switches focus mode to the opposite of its current state.</summary>
    public void Toggle() => SetEnabled(!IsEnabled);

    /// <summary>
    /// Forgets the snapshot without restoring anything, so the next <see cref="SetEnabled"/>
    /// call (or a subsequent <see cref="Toggle"/>) re-snapshots from the dock's current
    /// state rather than restoring a stale snapshot.
    /// </summary>
    public void Discard() => _visibilitySnapshot = null;

    private void Enter()
    {
        var snapshot = new Dictionary<WorkbenchItemId, bool>();

        foreach (var paneId in _paneIds)
        {
            if (_host.IsToolPaneRegistered(paneId))
            {
                snapshot[paneId] = _host.IsToolPaneVisible(paneId);
            }
        }

        // The snapshot is stored before any pane is hidden, so IsEnabled is already true while the
        // hide calls run. A reentrant SetEnabled(true) then no-ops instead of snapshotting
        // half-hidden state.
        _visibilitySnapshot = snapshot;

        // Only panes that were visible get hidden. Panes already hidden stay in the snapshot as
        // false, so Restore can put them back to hidden if the user opened them during focus mode.
        foreach (var (paneId, wasVisible) in snapshot)
        {
            if (wasVisible)
            {
                _host.HideToolPane(paneId);
            }
        }
    }

    private void Restore()
    {
        var snapshot = _visibilitySnapshot;
        if (snapshot is null)
        {
            return;
        }

        // The snapshot is cleared before the show and hide calls. A failing host call, or a
        // reentrant call, then leaves focus mode off rather than restoring the same snapshot
        // twice.
        _visibilitySnapshot = null;

        foreach (var (paneId, wasVisible) in snapshot)
        {
            if (wasVisible)
            {
                _host.ShowToolPane(paneId);
            }
            else
            {
                // Hiding is done explicitly so that a pane shown while focused goes back to its
                // entry state. A pane that is not registered at entry has no snapshot entry and is
                // left as it is.
                _host.HideToolPane(paneId);
            }
        }
    }
}
