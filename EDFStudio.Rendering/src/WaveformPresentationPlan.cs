/*
 * Builds an ordered, read-only list of display rows from a channel presentation tree snapshot,
 * keeping only channels that are visible in the snapshot and also present in the requested source
 * set. Create walks the top-level items, turning a standalone channel into a one-trace row and a
 * group into a row of its visible children. Project then pairs each row with its waveform series
 * by source channel index and resolves an amplitude range per row. Plan equality rests on document
 * id, revision and a string fingerprint of row and trace ids.
 */
using EDFStudio.Core.Scale;
using EDFStudio.Core.Signals;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// Ordered structural presentation projection. The normal trace path contains no
/// per-frame segment DTO allocations; rendering consumes the same series captured
/// by the source page/segment. Equal plans share an exact rendering fingerprint.
/// </summary>
public sealed class WaveformPresentationPlan : IEquatable<WaveformPresentationPlan>
{
    private WaveformPresentationPlan(ChannelPresentationTreeSnapshot snapshot, IReadOnlyList<WaveformPresentationRow> rows)
    {
        DocumentId = snapshot.DocumentId;
        Revision = snapshot.Revision;
        Rows = rows;
        // Rows are joined by "|" and each reads "rowId:traceId/sourceIndex,...", so a row 7 with
        // traces 3 on channel 0 and 4 on channel 2 gives "7:3/0,4/2". Styles, scale settings and
        // active state are not included, so plans differing only in those compare equal.
        Fingerprint = string.Join("|", rows.Select(r => $"{r.Id.Value}:{string.Join(',', r.Traces.Select(t => $"{t.PresentationId.Value}/{t.SourceChannelIndex}"))}"));
    }

    public PresentationDocumentId DocumentId { get; }
    public PresentationRevision Revision { get; }
    public IReadOnlyList<WaveformPresentationRow> Rows { get; }
    public string Fingerprint { get; }

    /// <summary>
    /// Builds the visible projection. Nested children remain direct models in
    /// their one canonical group.
    /// </summary>
    public static WaveformPresentationPlan Create(ChannelPresentationTreeSnapshot snapshot, VisibleSignalRequest? sources, int? activeSourceChannelIndex)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A null request gives an empty set, so every row is skipped and the plan has no rows.
        var visible = sources is null ? [] : sources.Channels.Select(c => c.ChannelIndex).ToHashSet();
        var result = new List<WaveformPresentationRow>();
        foreach (var node in snapshot.Items)
        {
            // Items that are neither a channel nor a group yield no channels and therefore no row.
            var channels = node is ChannelPresentationChannel channel ? new[] { channel } : node is ChannelPresentationGroup group ? group.Children : [];
            var traces = channels
                .Where(c => snapshot.IsVisible(c.Id) && visible.Contains(c.SourceChannelIndex))
                .Select(c => new WaveformTraceReference(c.Id, c.SourceChannelIndex, snapshot.GetVisualizationStyle(c.Id)))
                .ToArray();
            if (traces.Length == 0) continue; // a hidden group is absent, not an empty segment
            result.Add(new WaveformPresentationRow(
                node.Id,
                traces,
                (node as ChannelPresentationGroup)?.DisplayName,
                snapshot.ActiveRowId == node.Id,
                snapshot.ActiveMemberId,
                snapshot.GetScaleSetting(node.Id),
                node is ChannelPresentationChannel { IsCanonical: true }));
        }
        return new(snapshot, new System.Collections.ObjectModel.ReadOnlyCollection<WaveformPresentationRow>(result));
    }

    public IReadOnlyList<WaveformPresentationSeriesRow> Project(IReadOnlyList<WaveformSeries> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // ToDictionary throws if two series share a ChannelIndex.
        var bySource = sources.ToDictionary(s => s.ChannelIndex);
        return Rows.Select(row =>
        {
            // Traces without a matching series are dropped, so a row may carry fewer series than
            // traces, or none.
            var series = new System.Collections.ObjectModel.ReadOnlyCollection<WaveformSeries>(row.Traces.Where(t => bySource.ContainsKey(t.SourceChannelIndex)).Select(t => bySource[t.SourceChannelIndex]).ToList());
            return new WaveformPresentationSeriesRow(row, series, ResolveRange(row, series));
        }).ToArray();
    }

    private static AmplitudeRange? ResolveRange(WaveformPresentationRow row, IReadOnlyList<WaveformSeries> series)
    {
        // A manual range always wins. Otherwise a standalone row takes its first series' range
        // only when it is canonical, and gets null in every other case.
        if (row.ScaleSetting.ManualRange is { } manual) return manual;
        if (!row.IsGroup) return row.IsCanonicalStandalone ? series.FirstOrDefault()?.EffectiveRange : null;
        // A group's range is the union of its mapped child ranges. For example, children spanning
        // -50..50 and 0..200 give -50..200.
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        foreach (var child in series)
        {
            var scale = ChannelScaleMapper.Map(child);
            min = Math.Min(min, scale.RangeMin);
            max = Math.Max(max, scale.RangeMax);
        }
        AmplitudeRange range = default;
        // With no series the bounds stay infinite; whenever TryCreate rejects the bounds, the row
        // gets null.
        return AmplitudeRange.TryCreate(min, max, out range) ? range : null;
    }

    /// <summary>
    /// Two plans built from different snapshots are equal when all three parts match.
    /// </summary>
    public bool Equals(WaveformPresentationPlan? other) => other is not null && DocumentId == other.DocumentId && Revision == other.Revision && Fingerprint == other.Fingerprint;
    public override bool Equals(object? obj) => Equals(obj as WaveformPresentationPlan);
    public override int GetHashCode() => HashCode.Combine(DocumentId, Revision, Fingerprint);
}

public sealed record WaveformTraceReference(PresentationItemId PresentationId, int SourceChannelIndex, ChannelVisualizationStyle VisualizationStyle);
public sealed record WaveformPresentationSeriesRow(WaveformPresentationRow Presentation, IReadOnlyList<WaveformSeries> Series, AmplitudeRange? EffectiveRange);

/// <summary>Semantic scroll/open anchor that survives virtualization and page swaps.</summary>
public readonly record struct WaveformPresentationScrollAnchor(PresentationItemId RowId, double WithinRowFraction);
