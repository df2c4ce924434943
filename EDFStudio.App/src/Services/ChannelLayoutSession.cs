/*
 * Saves and restores each recording's channel layout: grouping, order, pinning, selection,
 * visibility, amplitude scale and trace style. Layouts are keyed by a hash of the normalized file
 * path, and channels are matched by hashes of their header properties. The constructor loads all
 * stored layouts into memory once. Save overwrites the entry for the document's path and writes
 * the whole dictionary back. Restore reads only that in-memory dictionary, rebuilds nodes for the
 * current channels, adds any unclaimed channels with defaults, and then replaces the presentation
 * tree and reapplies per-item settings.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Scale;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Services;

public sealed class ChannelLayoutSession
{
    // One entry is written per distinct recording that has a retained layout and
    // is never deleted on access, so without a bound the stored layouts can grow
    // without limit over the application's life.
    private const int MaximumSavedRecordings = 100;

    private readonly IChannelLayoutStore _store;
    private readonly Dictionary<string, ChannelLayoutRecord> _layouts;

    public ChannelLayoutSession(IChannelLayoutStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Stored keys are uppercase hex hashes, so ordinal comparison matches how Save produces
        // them.
        _layouts = new Dictionary<string, ChannelLayoutRecord>(_store.Read(), StringComparer.Ordinal);
    }

    public void Save(RecordingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var key = RecordingKey(document.FilePath);
        var channelKeys = ChannelKeys(document.Channels);
        var snapshot = document.State.Presentations.CaptureSnapshot();
        _layouts[key] = new(
            key,
            snapshot.Items.Select(node => CaptureNode(node, snapshot, channelKeys)).ToArray());
        // Eviction removes the smallest key in ordinal order other than the layout just saved, not
        // the oldest entry; keys are hashes, so which other recording is dropped is effectively
        // arbitrary.
        while (_layouts.Count > MaximumSavedRecordings)
            _layouts.Remove(
                _layouts.Keys
                    .Where(candidate => !StringComparer.Ordinal.Equals(candidate, key))
                    .OrderBy(candidate => candidate, StringComparer.Ordinal)
                    .First());
        // The full dictionary is written on every save, so evictions are persisted at the same
        // time.
        _store.Write(_layouts);
    }

    /// <summary>
    /// Returns false when no layout exists for the path or its node list is null; otherwise the
    /// result of the overload below.
    /// </summary>
    public bool Restore(RecordingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return _layouts.TryGetValue(RecordingKey(document.FilePath), out var layout) &&
            layout.Nodes is not null &&
            Restore(document, layout);
    }

    /// <summary>
    /// Any exception, including validation failures, makes this return false. Style and scale
    /// checks run before Replace, so malformed saved data is rejected before the tree is swapped.
    /// </summary>
    public bool Restore(RecordingDocument document, ChannelLayoutRecord saved)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(saved);
        if (saved.Nodes is null) return false;
        try
        {
            var state = document.State.Presentations;
            // Maps each current channel key to its source index; keys are unique because
            // ChannelKeys appends an occurrence counter.
            var keys = ChannelKeys(document.Channels).Select((key, index) => (key, index)).ToDictionary(pair => pair.key, pair => pair.index, StringComparer.Ordinal);
            // Finds, for each source index, the one canonical channel in the current tree; Single
            // throws when there is none or more than one, which ends in a false result.
            var canonical = Enumerable.Range(0, state.SourceChannelCount).ToDictionary(index => index, index => state.Items.SelectMany(Channels).Single(channel => channel.SourceChannelIndex == index && channel.IsCanonical));
            // Holds source indexes whose canonical channel has already been placed, so every
            // source's canonical channel is used at most once.
            var used = new HashSet<int>();
            var nodes = new List<(ChannelPresentationNode Node, ChannelLayoutNodeRecord Record, IReadOnlyList<(ChannelPresentationChannel Channel, ChannelLayoutChannelRecord Record)> Channels)>();
            foreach (var record in saved.Nodes)
            {
                if (record?.Channels is not { Length: > 0 }) continue;
                var members = new List<(ChannelPresentationChannel, ChannelLayoutChannelRecord)>();
                foreach (var channel in record.Channels)
                {
                    // Saved channels whose key matches no channel in this recording are dropped,
                    // for example after a label change.
                    if (channel is null || !keys.TryGetValue(channel.ChannelKey, out var source)) continue;
                    // If two records both mark source 3 as canonical, the first gets canonical[3]
                    // and the second gets a new instance from CreateChannelInstance(3).
                    var visual = channel.IsCanonical && used.Add(source) ? canonical[source] : state.CreateChannelInstance(source);
                    ValidateStyle(channel.Style);
                    members.Add((visual, channel));
                }
                if (StringComparer.Ordinal.Equals(record.Kind, "group"))
                {
                    // A group with fewer than two surviving members, or with repeated source
                    // channels, is split into standalone channels. Each one inherits the group's
                    // pin, selection and scale through Standalone.
                    if (members.Count < 2 || members.Select(item => item.Item1.SourceChannelIndex).Distinct().Count() != members.Count)
                    {
                        nodes.AddRange(members.Select(item => ((ChannelPresentationNode)item.Item1, Standalone(record, item.Item2), (IReadOnlyList<(ChannelPresentationChannel, ChannelLayoutChannelRecord)>)new[] { item })));
                        continue;
                    }
                    var group = state.CreateGroup(members.Select(item => item.Item1));
                    // Rebuilds the group with its saved name and copy flag, keeping the id and
                    // children CreateGroup produced.
                    if (!string.IsNullOrWhiteSpace(record.Name)) group = new(group.Id, group.Children, record.Name, record.IsCopy);
                    nodes.Add((group, record, members));
                }
                else nodes.AddRange(members.Select(item => ((ChannelPresentationNode)item.Item1, Standalone(record, item.Item2), (IReadOnlyList<(ChannelPresentationChannel, ChannelLayoutChannelRecord)>)new[] { item })));
            }
            // A source that appears only as non-canonical instances still gets its canonical
            // channel appended here. Appended channels are unpinned and unselected, use automatic
            // scale, and are visible unless they are annotation channels.
            foreach (var source in Enumerable.Range(0, state.SourceChannelCount).Where(source => !used.Contains(source)))
            {
                var visual = canonical[source];
                // DefaultNode carries no channel records; the visibility and style applied later
                // come from the paired DefaultChannel.
                nodes.Add((visual, DefaultNode(document.Channels[source]), new[] { (visual, DefaultChannel(ChannelKeys(document.Channels)[source], document.Channels[source])) }));
            }
            ValidateScales(nodes.Select(item => item.Record));
            // The resulting order is the saved nodes in record order, followed by unclaimed
            // sources in ascending index.
            state.Replace(nodes.Select(item => item.Node));
            var selected = new List<PresentationItemId>();
            foreach (var item in nodes)
            {
                if (item.Record.IsPinned) state.Pin(item.Node.Id);
                if (item.Record.IsSelected) selected.Add(item.Node.Id);
                // A null saved scale resets the node to automatic rather than keeping its current
                // setting.
                ApplyScale(state, item.Node.Id, item.Record.Scale);
                foreach (var member in item.Channels)
                {
                    state.SetVisibility(member.Channel.Id, member.Record.IsVisible);
                    if (member.Record.IsSelected) selected.Add(member.Channel.Id);
                    ApplyStyle(state, member.Channel.Id, member.Record.Style);
                }
            }
            // A standalone node's id is its channel's id, so a node selected both as a node and as
            // a channel is added twice; Distinct collapses that.
            state.SetSelected(selected.Distinct());
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Only groups record a name and copy flag, and the scale is stored only in manual mode. Each
    /// channel is identified by the key at its source index.
    /// </summary>
    private static ChannelLayoutNodeRecord CaptureNode(ChannelPresentationNode node, ChannelPresentationTreeSnapshot snapshot, IReadOnlyList<string> channelKeys) => new(
        node is ChannelPresentationGroup ? "group" : "channel",
        (node as ChannelPresentationGroup)?.DisplayName,
        (node as ChannelPresentationGroup)?.IsCopy ?? false,
        snapshot.IsPinned(node.Id),
        snapshot.IsSelected(node.Id),
        CaptureScale(snapshot.GetScaleSetting(node.Id)),
        Channels(node).Select(channel => new ChannelLayoutChannelRecord(
            channelKeys[channel.SourceChannelIndex],
            channel.IsCanonical,
            snapshot.IsVisible(channel.Id),
            snapshot.IsSelected(channel.Id),
            CaptureStyle(snapshot.GetVisualizationStyle(channel.Id)))).ToArray());

    /// <summary>
    /// Any node that is neither a channel nor a group fails the cast with InvalidCastException.
    /// </summary>
    private static IEnumerable<ChannelPresentationChannel> Channels(ChannelPresentationNode node) =>
        node is ChannelPresentationChannel channel ? new[] { channel } : ((ChannelPresentationGroup)node).Children;

    /// <summary>
    /// Automatic mode is stored as null, which ApplyScale turns back into automatic.
    /// </summary>
    private static ChannelLayoutScaleRecord? CaptureScale(ChannelScaleSetting setting) =>
        setting.Mode is AmplitudeScaleMode.Manual
            ? new("manual", setting.ManualRange!.Value.Minimum, setting.ManualRange.Value.Maximum)
            : null;

    /// <summary>
    /// A default style is stored as null, and ApplyStyle then leaves that channel's current style
    /// as it is.
    /// </summary>
    private static ChannelLayoutStyleRecord? CaptureStyle(ChannelVisualizationStyle style) =>
        style.IsDefault ? null : new(
            style.DisplayType.ToString(),
            style.UsesDefaultColor,
            style.Color.Red,
            style.Color.Green,
            style.Color.Blue,
            style.LineWidth,
            style.PointSize);

    private static void ApplyScale(
        ChannelPresentationState state,
        PresentationItemId id,
        ChannelLayoutScaleRecord? saved)
    {
        // A manual setting needs the "manual" mode and both bounds; anything else falls back to
        // automatic.
        if (saved?.Mode is "manual" && saved.Minimum is { } minimum && saved.Maximum is { } maximum)
            state.SetScaleManual(id, minimum, maximum);
        else state.SetScaleAutomatic(id);
    }

    private static void ApplyStyle(
        ChannelPresentationState state,
        PresentationItemId id,
        ChannelLayoutStyleRecord? saved)
    {
        if (saved is null) return;
        // Parse cannot fail for records that passed ValidateStyle during the same restore.
        var displayType = Enum.Parse<ChannelDisplayType>(saved.DisplayType);
        var color = saved.UsesDefaultColor
            ? ChannelTraceColor.Default
            : ChannelTraceColor.Custom(saved.Red, saved.Green, saved.Blue);
        state.SetVisualizationStyle(
            id,
            new(displayType, color, saved.LineWidth, saved.PointSize));
    }

    /// <summary>
    /// Builds and discards a style with the default colour, so any exception the constructor raises
    /// for the saved line width or point size reaches Restore's catch.
    /// </summary>
    private static void ValidateStyle(ChannelLayoutStyleRecord? style)
    {
        if (style is null) return;
        // IsDefined rejects numeric strings such as "42", which TryParse accepts as undefined enum
        // values.
        if (!Enum.TryParse<ChannelDisplayType>(style.DisplayType, out var displayType) ||
            !Enum.IsDefined(displayType))
            throw new InvalidDataException("Unsupported display type.");
        _ = new ChannelVisualizationStyle(
            displayType,
            ChannelTraceColor.Default,
            style.LineWidth,
            style.PointSize);
    }

    /// <summary>
    /// Every non-null scale must be manual with both bounds, and those bounds must pass
    /// AmplitudeRange.TryCreate.
    /// </summary>
    private static void ValidateScales(IEnumerable<ChannelLayoutNodeRecord> nodes)
    {
        foreach (var scale in nodes.Select(node => node.Scale).Where(scale => scale is not null))
            if (scale is not { Mode: "manual", Minimum: { } minimum, Maximum: { } maximum } ||
                !AmplitudeRange.TryCreate(minimum, maximum, out _))
                throw new InvalidDataException("Invalid scale configuration.");
    }

    /// <summary>
    /// Keeps the parent record's pin, selection and scale but drops the group name and copy flag.
    /// </summary>
    private static ChannelLayoutNodeRecord Standalone(ChannelLayoutNodeRecord node, ChannelLayoutChannelRecord channel) =>
        new("channel", null, false, node.IsPinned, node.IsSelected, node.Scale, new[] { channel });
    private static ChannelLayoutNodeRecord DefaultNode(ChannelMetadata channel) => new("channel", null, false, false, false, null, Array.Empty<ChannelLayoutChannelRecord>());
    private static ChannelLayoutChannelRecord DefaultChannel(string key, ChannelMetadata channel) => new(key, true, !channel.IsAnnotation, false, null);
    /// <summary>
    /// Trailing separators are trimmed and the path is upper-cased before hashing, so
    /// "C:\Data\a.edf" and "c:\data\A.EDF\" produce the same key.
    /// </summary>
    public static string RecordingKey(string filePath) =>
        Hash(Path.GetFullPath(filePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant());

    /// <summary>
    /// Keys survive reordering of distinct channels. Identical channels are told apart only by
    /// order: two matching "EEG" channels hash with suffixes |0 and |1.
    /// </summary>
    public static IReadOnlyList<string> ChannelKeys(IReadOnlyList<ChannelMetadata> channels)
    {
        ArgumentNullException.ThrowIfNull(channels);
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var result = new string[channels.Count];
        for (var index = 0; index < channels.Count; index++)
        {
            var channel = channels[index];
            // Label and dimension are trimmed and upper-cased, and the rate uses round-trip,
            // culture-invariant formatting, so the same header always yields the same basis.
            var basis = string.Join("|", channel.Label.Trim().ToUpperInvariant(), channel.PhysicalDimension.Trim().ToUpperInvariant(), channel.SampleRate.ToString("R", CultureInfo.InvariantCulture), channel.SamplesPerRecord.ToString(CultureInfo.InvariantCulture), channel.IsAnnotation ? "A" : "S");
            var occurrence = seen.GetValueOrDefault(basis);
            seen[basis] = occurrence + 1;
            result[index] = Hash($"{basis}|{occurrence}");
        }
        return result;
    }

    /// <summary>
    /// SHA-256 over UTF-8, rendered as 64 uppercase hex characters.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
