/*
 * Turns the dialog's chosen scope into a target made of top-level chart rows. It then derives
 * preset ranges from rendered ranges or header physical limits, and writes scale changes. Resolve
 * comes first, because its AmplitudeScaleTarget carries the row ids, the shared unit and the
 * combined ranges that TryPreset, ApplyAutomatic and ApplyManual use. Writes always go to
 * presentation state, and for canonical single-channel rows they also go to the document's
 * amplitude-scale state. Problems come back as messages in the result instead of as exceptions.
 */
using EDFStudio.Core.Edf;
using EDFStudio.Core.Scale;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

public sealed class AmplitudeScaleDialogWorkflow
{
    private readonly RecordingDocument _document;
    private readonly AmplitudeScaleDialogContext _context;
    private readonly ChannelPresentationState _presentations;

    public AmplitudeScaleDialogWorkflow(
        RecordingDocument document,
        AmplitudeScaleDialogContext context)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(context);
        _document = document;
        _context = context;
        // Presentation state is read once here, and every lookup and write below goes through this
        // reference.
        _presentations = document.State.Presentations;
    }

    public AmplitudeScaleTarget Resolve(AmplitudeScaleScope scope)
    {
        // Even the ThisChart scope needs an active row whose top-level row has at least one
        // channel and no annotation channels.
        if (_presentations.ActiveRowId is not { } activeId ||
            TopLevel(activeId) is not { } active || !IsScalable(active))
            return Invalid("Select a visible ordinary channel or composite chart first.");

        // Selected items are lifted to their top-level rows, so picking one child scales its whole
        // composite. VisibleCharts excludes a row only when its visibility is explicitly false, so
        // null counts as visible. SamePhysicalUnit compares each row with the active row's unit.
        IEnumerable<ChannelPresentationNode> candidates = scope switch
        {
            AmplitudeScaleScope.ThisChart => new[] { active },
            AmplitudeScaleScope.SelectedCharts =>
                _presentations.SelectedItems.Select(TopLevel)
                    .Where(row => row is not null).Cast<ChannelPresentationNode>(),
            AmplitudeScaleScope.VisibleCharts =>
                _presentations.Items.Where(row => _presentations.GetVisibility(row.Id) != false),
            AmplitudeScaleScope.SamePhysicalUnit =>
                _presentations.Items.Where(row => UnitsEqual(
                    _presentations.UnitFor(row.Id), _presentations.UnitFor(active.Id))),
            _ => Array.Empty<ChannelPresentationNode>()
        };

        // This drops rows that have no channels or contain annotations. DistinctBy removes the
        // duplicates that appear when two selected children share one parent.
        ChannelPresentationNode[] rows = candidates
            .Where(IsScalable)
            .DistinctBy(row => row.Id)
            .ToArray();
        if (rows.Length == 0)
        {
            return Invalid(scope == AmplitudeScaleScope.SelectedCharts
                ? "Select at least one ordinary chart for this scope."
                : "No ordinary charts are available for this scope.");
        }

        // Blank units all normalize to one placeholder, and case is ignored, so "uV" and "UV"
        // count as one unit. More than one distinct unit rejects the scope.
        string[] units = rows.Select(row => NormalizeUnit(_presentations.UnitFor(row.Id)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (units.Length > 1)
            return Invalid("The chosen scope contains different physical units. Choose compatible charts or use 'Same physical unit'.");

        PresentationItemId[] ids = rows.Select(row => row.Id).ToArray();
        // Rows with no entry in a dictionary are skipped. Combine takes the enclosing envelope, so
        // [-50, 100] and [-200, 20] give [-200, 100].
        AmplitudeRange? automatic = Combine(ids.Select(id => Lookup(_context.AutomaticRanges, id)));
        AmplitudeRange? effective = Combine(ids.Select(id => Lookup(_context.EffectiveRanges, id)));
        string label = rows.Length == 1 ? LabelFor(rows[0]) : $"{rows.Length} charts";
        // The last flag is true only when every row is currently in Automatic mode.
        return new AmplitudeScaleTarget(
            ids, label, units[0], automatic, effective,
            ids.All(id => _presentations.GetScaleSetting(id).Mode == AmplitudeScaleMode.Automatic));
    }

    public bool TryPreset(
        AmplitudeScaleTarget target,
        AmplitudeScalePreset preset,
        out AmplitudeRange range,
        out bool automatic,
        out string? error)
    {
        range = default;
        // Both automatic presets succeed without a range. In that case range stays default and
        // automatic signals that no range applies.
        automatic = preset is AmplitudeScalePreset.FitVisibleData or AmplitudeScalePreset.DefaultAutomatic;
        error = null;
        if (!target.IsValid)
        {
            error = target.Error;
            return false;
        }

        if (automatic) return true;
        if (preset == AmplitudeScalePreset.SymmetricAroundZero)
        {
            // The automatic range is preferred over the effective one. For example, [-30, 80]
            // gives a = 80 and the range [-80, 80].
            AmplitudeRange? bounds = target.AutomaticRange ?? target.EffectiveRange;
            if (bounds is not { } source)
            {
                error = "A rendered range is required before this preset can be used.";
                return false;
            }
            double a = Math.Max(Math.Abs(source.Minimum), Math.Abs(source.Maximum));
            // A zero a, as from a flat-zero signal, or a non-finite a cannot give a usable
            // symmetric range.
            if (!double.IsFinite(a) || a <= 0 ||
                !AmplitudeRange.TryCreate(-a, a, out range))
            {
                error = "The visible range cannot be made symmetric safely.";
                return false;
            }
            return true;
        }

        // The remaining preset uses the header limits of every channel under every target row: the
        // lowest PhysicalMinimum and the highest PhysicalMaximum.
        IEnumerable<ChannelMetadata> channels = target.RowIds
            .SelectMany(ChannelsFor)
            .Select(channel => _document.Channels[channel.SourceChannelIndex]);
        double minimum = channels.Min(channel => channel.PhysicalMinimum);
        double maximum = channels.Max(channel => channel.PhysicalMaximum);
        if (!AmplitudeRange.TryCreate(minimum, maximum, out range))
        {
            error = "The recording header does not contain a valid physical range for this scope.";
            return false;
        }
        return true;
    }

    public ScaleUpdateResult ApplyAutomatic(AmplitudeScaleTarget target) =>
        ApplyMany(target, id => ApplyExact(id, true, default));

    public ScaleUpdateResult ApplyManual(AmplitudeScaleTarget target, double minimum, double maximum)
    {
        // The pair is validated before any row is touched, so a rejected pair changes nothing.
        if (!AmplitudeRange.TryCreate(minimum, maximum, out AmplitudeRange range))
            return ScaleUpdateResult.Fail(
                "Minimum and maximum must be finite, and minimum must be less than maximum.");
        return ApplyMany(target, id => ApplyExact(id, false, range));
    }

    private ScaleUpdateResult ApplyExact(
        PresentationItemId id,
        bool automatic,
        AmplitudeRange range)
    {
        // Only top-level Items are searched, so a row removed since Resolve fails here.
        ChannelPresentationNode? node = _presentations.Items.FirstOrDefault(candidate => candidate.Id == id);
        if (node is null) return ScaleUpdateResult.Fail("The amplitude-scale target is no longer available.");
        ScaleUpdateResult presentation = automatic
            ? _presentations.SetScaleAutomatic(id)
            : _presentations.SetScaleManual(id, range.Minimum, range.Maximum);
        // A failed presentation write returns before the document scale is touched.
        if (!presentation.Success) return presentation;

        // Only canonical single-channel rows are mirrored into the document scale, keyed by source
        // channel index. Composite rows and non-canonical rows change presentation only.
        if (node is not ChannelPresentationChannel { IsCanonical: true } channel)
            return presentation;
        ScaleUpdateResult scale = automatic
            ? _document.State.AmplitudeScale.SetChannelAutomatic(channel.SourceChannelIndex)
            : _document.State.AmplitudeScale.SetChannelManual(
                channel.SourceChannelIndex, range.Minimum, range.Maximum);
        // Changed is true if either store reported a change.
        return scale.Success
            ? ScaleUpdateResult.Ok(presentation.Changed || scale.Changed)
            : scale;
    }

    private ScaleUpdateResult ApplyMany(
        AmplitudeScaleTarget target,
        Func<PresentationItemId, ScaleUpdateResult> apply)
    {
        if (!target.IsValid)
            return ScaleUpdateResult.Fail(target.Error ?? "No amplitude-scale target is available.");
        bool changed = false;
        // Rows are applied in order, and the first failure returns at once. Rows already applied
        // keep their new settings.
        foreach (PresentationItemId id in target.RowIds)
        {
            ScaleUpdateResult result = apply(id);
            if (!result.Success) return result;
            changed |= result.Changed;
        }
        return ScaleUpdateResult.Ok(changed);
    }

    private ChannelPresentationNode? TopLevel(PresentationItemId id) =>
        _presentations.GetTopLevelId(id) is { } topId
            ? _presentations.Items.FirstOrDefault(row => row.Id == topId)
            : null;

    /// <summary>
    /// A row qualifies when it has at least one channel and none of its channels is an annotation.
    /// </summary>
    private bool IsScalable(ChannelPresentationNode row) =>
        ChannelsFor(row.Id).Count > 0 &&
        ChannelsFor(row.Id).All(channel => !_document.Channels[channel.SourceChannelIndex].IsAnnotation);

    /// <summary>
    /// A channel row yields itself and a group yields its children. A missing id or any other node
    /// type yields an empty list.
    /// </summary>
    private IReadOnlyList<ChannelPresentationChannel> ChannelsFor(PresentationItemId id) =>
        _presentations.Items.FirstOrDefault(row => row.Id == id) switch
        {
            ChannelPresentationChannel channel => new[] { channel },
            ChannelPresentationGroup group => group.Children,
            _ => Array.Empty<ChannelPresentationChannel>()
        };

    /// <summary>
    /// A group label shows its name and child count, for example "EEG (4 channels)". A channel
    /// label uses the header label of its source channel.
    /// </summary>
    private string LabelFor(ChannelPresentationNode row) => row switch
    {
        ChannelPresentationGroup group => $"{group.DisplayName} ({group.Children.Count} channels)",
        ChannelPresentationChannel channel => _document.Channels[channel.SourceChannelIndex].Label,
        _ => "Chart"
    };

    private static string NormalizeUnit(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "unit not specified" : value.Trim();

    private static bool UnitsEqual(string? left, string? right) =>
        StringComparer.OrdinalIgnoreCase.Equals(NormalizeUnit(left), NormalizeUnit(right));

    /// <summary>
    /// Combine returns null when no row has a range or when TryCreate rejects the envelope.
    /// </summary>
    private static AmplitudeRange? Combine(IEnumerable<AmplitudeRange?> ranges)
    {
        AmplitudeRange[] values = ranges.Where(range => range.HasValue)
            .Select(range => range!.Value).ToArray();
        return values.Length == 0 ? null : AmplitudeRange.TryCreate(
            values.Min(range => range.Minimum),
            values.Max(range => range.Maximum),
            out AmplitudeRange combined)
                ? combined
                : null;
    }

    private static AmplitudeRange? Lookup(
        IReadOnlyDictionary<PresentationItemId, AmplitudeRange> ranges,
        PresentationItemId id) =>
        ranges.TryGetValue(id, out AmplitudeRange value) ? value : null;

    /// <summary>
    /// An invalid target has no ids, an empty label and unit, no ranges, and carries the error
    /// text.
    /// </summary>
    private static AmplitudeScaleTarget Invalid(string error) =>
        new AmplitudeScaleTarget(
            Array.Empty<PresentationItemId>(), string.Empty, string.Empty, null, null, false, error);
}
