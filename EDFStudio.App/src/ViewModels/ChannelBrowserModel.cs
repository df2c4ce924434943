using System.Collections.ObjectModel;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// The organization modes for the signal browser. Whether EDF+ annotation channels are admitted at
/// all is decided by <see cref="ChannelQuery.ShowSystemChannels"/>; the row's
/// <see cref="ChannelRowKind"/> decides which partition it belongs to.
/// </summary>
public enum ChannelGrouping
{
    None,
    ByPhysicalUnit,
}

public enum ChannelVisibilityFilter
{
    All,
    Visible,
    Hidden,
}

public enum ChannelKindFilter
{
    /// <summary>Every presented row, signals and annotations alike (order preserved).</summary>
    All,

    /// <summary>Signal channels only (excludes annotations).</summary>
    Signals,

    /// <summary>EDF+ annotation channels only.</summary>
    Annotations,
}

/// <summary>
/// The signal-browser query: search and organisation over presented channel metadata.
///
/// Deliberately a REQUEST record, not a result: whether search text "has results" depends on the
/// projection over the resolved rows, so it is never a field here. Callers use
/// <see cref="IsFiltering"/> for full-set copy and resolve no-results from the
/// <see cref="ChannelProjectionResult"/> once it is known.
/// </summary>
public sealed class ChannelQuery
{
    /// <summary>
    /// Shared immutable instance; every With method returns a new query, so this one is never
    /// altered.
    /// </summary>
    public static readonly ChannelQuery Default = new();

    public ChannelQuery(
        string? searchText = null,
        ChannelGrouping grouping = ChannelGrouping.None,
        ChannelVisibilityFilter visibility = ChannelVisibilityFilter.All,
        ChannelKindFilter kind = ChannelKindFilter.All,
        bool selectedOnly = false,
        bool pinnedOnly = false,
        bool showSystemChannels = false)
    {
        // Null search text is stored as empty, so SearchText is never null.
        SearchText = searchText ?? string.Empty;
        Grouping = grouping;
        Visibility = visibility;
        Kind = kind;
        SelectedOnly = selectedOnly;
        PinnedOnly = pinnedOnly;
        ShowSystemChannels = showSystemChannels;
    }

    public string SearchText { get; }

    public ChannelGrouping Grouping { get; }

    public ChannelVisibilityFilter Visibility { get; }

    public ChannelKindFilter Kind { get; }

    public bool SelectedOnly { get; }

    public bool PinnedOnly { get; }

    /// <summary>
    /// Lead switch for EDF+ annotation channels: off by default.
    /// </summary>
    public bool ShowSystemChannels { get; }

    /// <summary>
    /// Whitespace-only text is not a search, matching ChannelSearch which lets such a query match
    /// every row.
    /// </summary>
    public bool HasSearch => !string.IsNullOrWhiteSpace(SearchText);

    /// <summary>True when any filter narrows the full set (copy must then say "filters").</summary>
    public bool IsFiltering =>
        HasSearch
        || Visibility != ChannelVisibilityFilter.All
        || Kind != ChannelKindFilter.All
        || SelectedOnly
        || PinnedOnly;

    public ChannelQuery WithSearch(string? searchText) => new(searchText, Grouping, Visibility, Kind, SelectedOnly, PinnedOnly, ShowSystemChannels);

    public ChannelQuery WithGrouping(ChannelGrouping grouping) => new(SearchText, grouping, Visibility, Kind, SelectedOnly, PinnedOnly, ShowSystemChannels);

    public ChannelQuery WithVisibility(ChannelVisibilityFilter visibility) => new(SearchText, Grouping, visibility, Kind, SelectedOnly, PinnedOnly, ShowSystemChannels);

    public ChannelQuery WithKind(ChannelKindFilter kind) => new(SearchText, Grouping, Visibility, kind, SelectedOnly, PinnedOnly, ShowSystemChannels);

    public ChannelQuery WithSelectedOnly(bool selectedOnly) => new(SearchText, Grouping, Visibility, Kind, selectedOnly, PinnedOnly, ShowSystemChannels);

    public ChannelQuery WithPinnedOnly(bool pinnedOnly) => new(SearchText, Grouping, Visibility, Kind, SelectedOnly, pinnedOnly, ShowSystemChannels);

    public ChannelQuery WithShowSystemChannels(bool showSystemChannels) => new(SearchText, Grouping, Visibility, Kind, SelectedOnly, PinnedOnly, showSystemChannels);

    /// <summary>Empty search, all/all/false filters, keeping the document's grouping preference and system-channel switch.</summary>
    public ChannelQuery ClearFilters() => new(string.Empty, Grouping, ChannelVisibilityFilter.All, ChannelKindFilter.All, false, false, ShowSystemChannels);
}

/// <summary>
/// Whether a row is a real recorded signal or one of the recording's EDF+ annotation channels.
/// </summary>
public enum ChannelRowKind
{
    Signal,
    Annotation,
}

/// <summary>
/// One presented channel: the application-owned projection of an
/// <see cref="EDFStudio.Core.Edf.ChannelMetadata"/> the browser shows and filters over
/// — a view-model projection, never the EDF+ sample buffer. <see cref="Index"/> is the original
/// 0-based EDF channel index (a stable join key) and <see cref="DisplayNumber"/> is the 1-based
/// number the UI shows beside it.
/// <see cref="UnitDisplay"/> is <see cref="NoUnitDisplay"/> when the unit is blank and grouping by
/// unit uses <see cref="NormalizedUnitKey"/> (trimmed, culture-invariant lowercase) so display
/// formatting never decides group membership.
/// </summary>
public sealed class ChannelRowData
{
    public const string NoUnitDisplay = "No unit";

    public ChannelRowData(
        int index,
        string label,
        string unit,
        string transducer,
        string prefiltering,
        ChannelRowKind kind,
        bool isVisible,
        bool isSelected,
        bool isPinned)
    {
        Index = index;
        Label = label ?? string.Empty;
        Unit = unit ?? string.Empty;
        Transducer = transducer ?? string.Empty;
        Prefiltering = prefiltering ?? string.Empty;
        Kind = kind;
        IsVisible = isVisible;
        IsSelected = isSelected;
        IsPinned = isPinned;

        // DisplayNumber is Index + 1, so channel 0 shows as 1 and both numbers are searchable.
        DisplayNumber = index + 1;
        NormalizedUnitKey = NormalizeUnitKey(Unit);
        // Display keeps the unit's original case, while grouping uses the lowercased key; "uV" and
        // "UV" share a group whose header is the first row's spelling.
        UnitDisplay = string.IsNullOrWhiteSpace(Unit) ? NoUnitDisplay : Unit.Trim();

        // Precomputed once per row: the projection re-runs on every query change, so per-keystroke
        // ToLowerInvariant()/ToString() allocations here would scale with the channel count.
        SearchableFields = new ReadOnlyCollection<string>(
        [
            Label.ToLowerInvariant(),
            DisplayNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
            index.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Unit.Trim().ToLowerInvariant(),
            Transducer.ToLowerInvariant(),
            Prefiltering.ToLowerInvariant(),
            kind == ChannelRowKind.Annotation ? "annotation" : "signal",
        ]);
    }

    public int Index { get; }

    public int DisplayNumber { get; }

    public string Label { get; }

    public string Unit { get; }

    public string Transducer { get; }

    public string Prefiltering { get; }

    public ChannelRowKind Kind { get; }

    public bool IsVisible { get; }

    public bool IsSelected { get; }

    public bool IsPinned { get; }

    /// <summary>Trimmed, culture-invariant lowercase — the unit-grouping identity, independent of <see cref="UnitDisplay"/>'s "No unit" placeholder.</summary>
    public string NormalizedUnitKey { get; }

    /// <summary>The unit text for display and the shown group header (trimmed), or "No unit" (<see cref="NoUnitDisplay"/>) when blank.</summary>
    public string UnitDisplay { get; }

    /// <summary>Every metadata field search covers, precomputed once (invariant lowercase, including the 1-based display number and the original index).</summary>
    public IReadOnlyList<string> SearchableFields { get; }

    /// <summary>
    /// Whitespace-only and null units both become the empty key, which the projection turns into
    /// the single NoUnit group.
    /// </summary>
    public static string NormalizeUnitKey(string? unit) => string.IsNullOrWhiteSpace(unit) ? string.Empty : unit.Trim().ToLowerInvariant();
}

/// <summary>
/// Pure, stateless case-insensitive multi-token search over a row's metadata
/// (label, 1-based display number, original index, unit, transducer, prefiltering, and the
/// signal/annotation kind word), not sample data: every whitespace-separated token must
/// match at least one field (AND across tokens).
/// </summary>
public static class ChannelSearch
{
    // A tab/carriage-return/line-feed/form-feed/vertical-tab is as much a separator as a space.
    // StringSplitOptions.RemoveEmptyEntries means a whitespace-only query yields zero tokens,
    // which matches every row.
    private static readonly char[] TokenSeparators = [' ', '\t', '\r', '\n', '\f', '\v'];

    public static bool Matches(string? query, ChannelRowData row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Null, empty or whitespace queries match every row without splitting.
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        var tokens = query.Split(
            TokenSeparators,
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            var needle = token.ToLowerInvariant();
            // Ordinal substring match on lowercased fields: "1" matches index 1, display number 1,
            // and any label containing "1", such as "C1" or "10".
            if (!row.SearchableFields.Any(field => field.Contains(needle, StringComparison.Ordinal)))
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// A logical group header kind for the presented channel list: <see cref="Flat"/> is the single
/// header-less group of an ungrouped projection; when grouping by unit,
/// <see cref="Pinned"/> comes first, unit groups follow in source order, and
/// <see cref="Annotations"/> comes last. See <see cref="ChannelProjection"/> for how
/// <see cref="ChannelGroup.Order"/> is assigned.
/// </summary>
public enum ChannelGroupKind
{
    Flat,
    Pinned,
    ByUnit,
    NoUnit,
    Annotations,
}

/// <summary>
/// A presentable, non-overlapping group of <see cref="ChannelRowData"/> rows, in render order.
/// <see cref="Header"/> is empty for a <see cref="ChannelGrouping.None"/> projection, which yields
/// a single <see cref="ChannelGroupKind.Flat"/> group with no header at all; pinned/unit/annotation
/// headers use fixed short labels ("Pinned", "Annotations", or the shown unit).
/// </summary>
public sealed class ChannelGroup
{
    public ChannelGroup(string key, string header, ChannelGroupKind kind, IReadOnlyList<ChannelRowData> rows, int order)
    {
        Key = key;
        Header = header;
        Kind = kind;
        Rows = rows;
        Order = order;
    }

    /// <summary>Stable identity for lookup / collapse state; not rendered.</summary>
    public string Key { get; }

    public string Header { get; }

    public ChannelGroupKind Kind { get; }

    public IReadOnlyList<ChannelRowData> Rows { get; }

    /// <summary>The 0-based position of this group in render order.</summary>
    public int Order { get; }
}

/// <summary>
/// The result of projecting the source rows through a <see cref="ChannelQuery"/>: the presentable
/// non-overlapping <see cref="Groups"/> (in render order), every matching row in source order
/// (<see cref="PresentedRows"/>), the source total (<see cref="TotalCount"/>), and how many
/// selected channels the active filters hid (<see cref="HiddenSelectedCount"/>): they stay in the
/// document's selection; only the rail hides them.
/// <see cref="PresentedCount"/> is the presented row count and <see cref="IsFiltering"/> means any
/// filter narrows the full set.
/// </summary>
public sealed class ChannelProjectionResult
{
    public ChannelProjectionResult(
        IReadOnlyList<ChannelGroup> groups,
        IReadOnlyList<ChannelRowData> presentedRows,
        int totalCount,
        int hiddenSelectedCount,
        ChannelGrouping grouping,
        bool isFiltering)
    {
        Groups = groups;
        PresentedRows = presentedRows;
        TotalCount = totalCount;
        HiddenSelectedCount = hiddenSelectedCount;
        Grouping = grouping;
        IsFiltering = isFiltering;
    }

    public IReadOnlyList<ChannelGroup> Groups { get; }

    public IReadOnlyList<ChannelRowData> PresentedRows { get; }

    /// <summary>Number of rows presented by the flat listbox source (visible row count).</summary>
    public int PresentedCount => PresentedRows.Count;

    /// <summary>The full source channel count being filtered.</summary>
    public int TotalCount { get; }

    /// <summary>
    /// Selected channels the active filters hide from the rail (0 when unfiltered). Only
    /// <see cref="PresentedRows"/> filter; selection, snapshots, and derived results do not.
    /// </summary>
    public int HiddenSelectedCount { get; }

    public ChannelGrouping Grouping { get; }

    public bool IsFiltering { get; }
}

/// <summary>
/// Pure query/projection for the signal browser. <see cref="ChannelGrouping.None"/>
/// yields one <see cref="ChannelGroupKind.Flat"/> header-less group, and
/// <see cref="ChannelGrouping.ByPhysicalUnit"/> yields a <see cref="ChannelGroupKind.Pinned"/>
/// group first (when any row is pinned), then one <see cref="ChannelGroupKind.ByUnit"/> or
/// <see cref="ChannelGroupKind.NoUnit"/> group per distinct <see cref="ChannelRowData.NormalizedUnitKey"/>
/// in source order, then one <see cref="ChannelGroupKind.Annotations"/> group. Every presented row
/// is enumerated exactly once; <see cref="ChannelRowKind.Annotation"/> rows are dropped
/// unless <see cref="ChannelQuery.ShowSystemChannels"/> is on, with every query still applying on top.
/// Whether a group is collapsed is not a projection concern (see <c>ChannelBrowserState</c>).
/// </summary>
public static class ChannelProjection
{
    /// <summary>
    /// Control-character prefixes keep these keys from colliding with any normalized unit key,
    /// which is trimmed text from the recording.
    /// </summary>
    private const string PinnedKey = "\u0001pinned";
    private const string AnnotationsKey = "\u0001annotations";
    private const string NoUnitKey = "\u0002nounit";

    public static ChannelProjectionResult Project(IReadOnlyList<ChannelRowData> rows, ChannelQuery query)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(query);

        var presented = new List<ChannelRowData>(rows.Count);
        var hiddenSelectedCount = 0;
        // A selected row hidden for any reason, including the annotation switch, is counted in
        // HiddenSelectedCount.
        foreach (var row in rows)
        {
            if (Passes(row, query))
            {
                presented.Add(row);
            }
            else if (row.IsSelected)
            {
                hiddenSelectedCount++;
            }
        }

        // Ungrouped results wrap the same presented list in one header-less Flat group, so Groups
        // and PresentedRows share rows.
        var groups = query.Grouping == ChannelGrouping.ByPhysicalUnit
            ? BuildUnitGroups(presented)
            : [new ChannelGroup(string.Empty, string.Empty, ChannelGroupKind.Flat, presented, 0)];

        return new ChannelProjectionResult(groups, presented, rows.Count, hiddenSelectedCount, query.Grouping, query.IsFiltering);
    }

    private static bool Passes(ChannelRowData row, ChannelQuery query)
    {
        // The system-channel switch is checked first, so an Annotations kind filter with the
        // switch off yields no rows.
        if (row.Kind == ChannelRowKind.Annotation && !query.ShowSystemChannels)
        {
            return false;
        }

        if (query.Visibility == ChannelVisibilityFilter.Visible && !row.IsVisible)
        {
            return false;
        }

        if (query.Visibility == ChannelVisibilityFilter.Hidden && row.IsVisible)
        {
            return false;
        }

        // Signals excludes the whole annotation partition; Annotations means annotations only
        // (beneath the lead switch).
        if (query.Kind == ChannelKindFilter.Signals && row.Kind != ChannelRowKind.Signal)
        {
            return false;
        }

        if (query.Kind == ChannelKindFilter.Annotations && row.Kind != ChannelRowKind.Annotation)
        {
            return false;
        }

        if (query.SelectedOnly && !row.IsSelected)
        {
            return false;
        }

        if (query.PinnedOnly && !row.IsPinned)
        {
            return false;
        }

        // Search runs last so the cheaper flag checks can reject a row before token splitting and
        // field scans.
        return ChannelSearch.Matches(query.SearchText, row);
    }

    /// <summary>
    /// <see cref="ChannelGroupKind.Pinned"/> (first when non-empty) → one
    /// <see cref="ChannelGroupKind.ByUnit"/> group per distinct non-empty unit key, and a single
    /// <see cref="ChannelGroupKind.NoUnit"/> group aggregating every blank-unit signal, in the
    /// source order of each key's first row → <see cref="ChannelGroupKind.Annotations"/> (last
    /// when any unpinned row is an annotation). Pinned membership is drawn BEFORE any unit bucket:
    /// a pinned row appears only there, never again in its unit or annotation group.
    /// </summary>
    private static List<ChannelGroup> BuildUnitGroups(IReadOnlyList<ChannelRowData> presented)
    {
        var groups = new List<ChannelGroup>();
        var order = 0;

        // Pinned rows of either kind are taken first and excluded from every later bucket, so each
        // presented row lands in exactly one group.
        var pinned = presented.Where(r => r.IsPinned).ToList();
        if (pinned.Count > 0)
        {
            groups.Add(new ChannelGroup(PinnedKey, "Pinned", ChannelGroupKind.Pinned, pinned, order++));
        }

        var buckets = presented.Where(r => !r.IsPinned && r.Kind == ChannelRowKind.Signal).ToList();

        // Ordinal comparison is enough because keys are already invariant-lowercased; orderedKeys
        // keeps first-seen source order that the dictionary would not guarantee.
        var byKey = new Dictionary<string, List<ChannelRowData>>(StringComparer.Ordinal);
        var orderedKeys = new List<string>();
        foreach (var row in buckets)
        {
            var key = row.NormalizedUnitKey;
            if (!byKey.TryGetValue(key, out var bucket))
            {
                bucket = [];
                byKey[key] = bucket;
                orderedKeys.Add(key);
            }

            bucket.Add(row);
        }

        foreach (var key in orderedKeys)
        {
            var bucket = byKey[key];
            // The empty key is renamed to NoUnitKey so the blank unit still has a non-empty,
            // unique group key.
            var noUnit = key.Length == 0;
            groups.Add(new ChannelGroup(
                noUnit ? NoUnitKey : key,
                bucket[0].UnitDisplay,
                noUnit ? ChannelGroupKind.NoUnit : ChannelGroupKind.ByUnit,
                bucket,
                order++));
        }

        var annotations = presented.Where(r => !r.IsPinned && r.Kind == ChannelRowKind.Annotation).ToList();
        if (annotations.Count > 0)
        {
            // The last group takes the current order value without incrementing, as nothing
            // follows it.
            groups.Add(new ChannelGroup(AnnotationsKey, "Annotations", ChannelGroupKind.Annotations, annotations, order));
        }

        return groups;
    }
}

/// <summary>
/// The app-owned query/presentation state for the signal browser: per document, the current
/// <see cref="ChannelQuery"/> (search, grouping, visibility/kind/selected/pinned filters, the
/// system-channel switch) and which logical group rows are collapsed.
/// <see cref="ChannelProjection"/> itself stays stateless.
/// </summary>
public sealed class ChannelBrowserState
{
    private readonly Dictionary<EDFStudio.Core.Workspace.RecordingDocumentId, DocumentEntry> _documents = [];
    private EDFStudio.Core.Workspace.RecordingDocumentId? _active;

    public EDFStudio.Core.Workspace.RecordingDocumentId? ActiveDocument => _active;

    /// <summary>
    /// With no active document, or one already released, the default query is returned instead of
    /// throwing.
    /// </summary>
    public ChannelQuery Query =>
        _active is { } id && _documents.TryGetValue(id, out var entry)
            ? entry.Query
            : ChannelQuery.Default;

    public void Activate(EDFStudio.Core.Workspace.RecordingDocumentId documentId)
    {
        _active = documentId;
        // An existing entry is kept on re-activation, so a document's query and collapse state
        // survive switching away and back.
        if (documentId is not null && !_documents.ContainsKey(documentId))
        {
            _documents[documentId] = new DocumentEntry();
        }
    }

    /// <summary>
    /// Ignored when no document is active, so a query set before Activate is lost.
    /// </summary>
    public void SetQuery(ChannelQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        if (ActiveEntry() is { } entry)
        {
            entry.Query = query;
        }
    }

    public void UpdateQuery(Func<ChannelQuery, ChannelQuery> update)
    {
        ArgumentNullException.ThrowIfNull(update);
        if (ActiveEntry() is { } entry)
        {
            entry.Query = update(entry.Query);
        }
    }

    /// <summary>
    /// Collapse state is keyed by the exact string passed in with ordinal comparison, so callers
    /// must pass the same value each time.
    /// </summary>
    public bool IsCollapsed(string? groupHeader)
    {
        return groupHeader is not null
            && ActiveEntry() is { } entry
            && entry.CollapsedGroups.Contains(groupHeader);
    }

    public void SetCollapsed(string? groupHeader, bool collapsed)
    {
        if (groupHeader is null || ActiveEntry() is not { } entry)
        {
            return;
        }

        if (collapsed)
        {
            entry.CollapsedGroups.Add(groupHeader);
        }
        else
        {
            entry.CollapsedGroups.Remove(groupHeader);
        }
    }

    /// <summary>Flips the collapsed state and returns the new state.</summary>
    public bool ToggleCollapsed(string? groupHeader)
    {
        var collapse = !IsCollapsed(groupHeader);
        SetCollapsed(groupHeader, collapse);
        return collapse;
    }

    public ChannelProjectionResult Project(IReadOnlyList<ChannelRowData> rows) => ChannelProjection.Project(rows, Query);

    /// <summary>
    /// Releasing the active document clears it, so Query falls back to the default until another
    /// Activate.
    /// </summary>
    public void Release(EDFStudio.Core.Workspace.RecordingDocumentId documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        _documents.Remove(documentId);
        if (_active?.Equals(documentId) == true)
        {
            _active = null;
        }
    }

    public void Clear()
    {
        _documents.Clear();
        _active = null;
    }

    private DocumentEntry? ActiveEntry() =>
        _active is { } id && _documents.TryGetValue(id, out var entry) ? entry : null;

    private sealed class DocumentEntry
    {
        public ChannelQuery Query { get; set; } = ChannelQuery.Default;

        public HashSet<string> CollapsedGroups { get; } = new(StringComparer.Ordinal);
    }
}
