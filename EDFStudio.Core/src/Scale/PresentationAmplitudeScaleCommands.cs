/*
 * Routes autofit, manual and zoom scale edits for one presentation row into the document's scale
 * state. Zoom commands first compute a new range by scaling its height by ZoomFactor once per
 * notch around an anchor; a transform that yields no usable change returns Ok(false) without
 * touching the document. Apply then looks up the row and requires each member to map to an
 * existing non-annotation channel. For a canonical channel row it updates the source scale (per
 * channel, or per unit group when scales are shared by physical dimension) and then the row
 * itself; other rows edit only the row.
 */
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Scale;

/// <summary>
/// Applies scale commands to the explicit visible-row identity rather than to a channel-wide default.
/// Ordinary channel rows edit their canonical scale row; composite rows edit only the group.
/// </summary>
public static class PresentationAmplitudeScaleCommands
{
    /// <summary>
    /// Zoom in divides the height by this and zoom out multiplies it, e.g. a height of 100 becomes
    /// 80 or 125.
    /// </summary>
    public const double ZoomFactor = 1.25;

    /// <summary>
    /// The default range is passed only to fill the parameter; automatic paths never read it.
    /// </summary>
    public static ScaleUpdateResult FitVisible(RecordingDocument document, PresentationItemId rowId) =>
        Apply(document, rowId, automatic: true, default);

    /// <summary>Applies the same visible-data autofit behavior to every selected numeric presentation row.</summary>
    public static ScaleUpdateResult FitVisibleMany(RecordingDocument document, IEnumerable<PresentationItemId> rowIds)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(rowIds);
        var anySuccess = false;
        var anyChanged = false;
        // Distinct keeps a row from being fitted twice; failing rows are skipped, and the result
        // fails only when no row succeeds, including when the input is empty.
        foreach (var rowId in rowIds.Distinct())
        {
            var result = FitVisible(document, rowId);
            if (!result.Success) continue;

            anySuccess = true;
            anyChanged |= result.Changed;
        }
        return anySuccess
            ? ScaleUpdateResult.Ok(anyChanged)
            : ScaleUpdateResult.Fail("No visible ordinary or compatible composite chart can be fitted.");
    }

    public static ScaleUpdateResult SetManual(
        RecordingDocument document,
        PresentationItemId rowId,
        double minimum,
        double maximum)
    {
        if (!AmplitudeRange.TryCreate(minimum, maximum, out var range))
            return ScaleUpdateResult.Fail("Manual range must be finite with minimum strictly less than maximum.");
        return Apply(document, rowId, automatic: false, range);
    }

    public static ScaleUpdateResult Zoom(
        RecordingDocument document,
        PresentationItemId rowId,
        AmplitudeRange effectiveVisibleRange,
        VerticalAmplitudeScaleCommand command)
    {
        // Unlike TryTransform, which returns false, this throws for commands that are not zoom
        // commands.
        if (command is not (VerticalAmplitudeScaleCommand.ZoomIn or VerticalAmplitudeScaleCommand.ZoomOut))
            throw new ArgumentOutOfRangeException(nameof(command), command, "Use FitVisible for automatic scaling.");
        // A range that cannot change is reported as a successful no-op, not as a failure.
        if (!TryTransform(effectiveVisibleRange, command, out var transformed))
            return ScaleUpdateResult.Ok(false);
        return Apply(document, rowId, automatic: false, transformed);
    }

    /// <summary>
    /// Transforms the effective visible range around a pointer amplitude by one or more notches,
    /// applying each notch sequentially. Positive notches zoom in; negative notches zoom
    /// out. Each notch uses the same 1.25 factor and proportional anchoring as a single
    /// zoom-in/out command, then applies the resulting range as one document command.
    /// </summary>
    public static ScaleUpdateResult ZoomAt(
        RecordingDocument document,
        PresentationItemId rowId,
        AmplitudeRange effectiveVisibleRange,
        double anchorAmplitude,
        int notches)
    {
        // Zero notches or a non-finite anchor also end here as Ok(false).
        if (!TryTransformAt(effectiveVisibleRange, anchorAmplitude, notches, out var transformed))
            return ScaleUpdateResult.Ok(false);
        return Apply(document, rowId, automatic: false, transformed);
    }

    /// <summary>One keyboard zoom-in/out command around the current vertical center.</summary>
    public static bool TryTransform(
        AmplitudeRange current,
        VerticalAmplitudeScaleCommand command,
        out AmplitudeRange transformed)
    {
        if (command is not (VerticalAmplitudeScaleCommand.ZoomIn or VerticalAmplitudeScaleCommand.ZoomOut))
        {
            transformed = default;
            return false;
        }

        var height = current.Height;
        // For a range of -50 to 50, the anchor is 0, and one zoom-in step gives -40 to 40.
        var anchor = current.Minimum + height / 2d;
        var notches = command == VerticalAmplitudeScaleCommand.ZoomIn ? 1 : -1;
        return TryTransformAt(current, anchor, notches, out transformed);
    }

    /// <summary>
    /// Applies each notch sequentially, stopping at the first notch that cannot produce a
    /// valid changed range. Returns true when at least one successful notch changed the range.
    /// </summary>
    public static bool TryTransformAt(
        AmplitudeRange current,
        double anchorAmplitude,
        int notches,
        out AmplitudeRange transformed)
    {
        transformed = default;
        if (!double.IsFinite(anchorAmplitude) || notches == 0) return false;

        // Cap pathological wheel deltas so one handler cannot burn unbounded CPU.
        const int maxNotches = 64;
        // Casting to long before Math.Abs avoids overflow for int.MinValue, and the cap limits the
        // loop to 64 steps.
        var remaining = Math.Min(Math.Abs((long)notches), maxNotches);
        var command = notches > 0
            ? VerticalAmplitudeScaleCommand.ZoomIn
            : VerticalAmplitudeScaleCommand.ZoomOut;

        var working = current;
        var anyStep = false;
        for (long i = 0; i < remaining; i++)
        {
            // Steps already applied are kept when a later notch fails, e.g. once a zoom-out height
            // overflows.
            if (!TryTransformSingleAt(working, anchorAmplitude, command, out var next)) break;
            working = next;
            anyStep = true;
        }
        transformed = working;
        return anyStep;
    }

    private static bool TryTransformSingleAt(
        AmplitudeRange current,
        double anchorAmplitude,
        VerticalAmplitudeScaleCommand command,
        out AmplitudeRange transformed)
    {
        transformed = default;
        var currentHeight = current.Height;
        if (!double.IsFinite(currentHeight) || currentHeight <= 0) return false;

        // An anchor outside the range is moved to the nearest edge, so the proportion stays
        // between 0 and 1.
        var clampedAnchor = Math.Clamp(anchorAmplitude, current.Minimum, current.Maximum);
        // For a range of 0 to 100 and an anchor at 25, the proportion is 0.25; zooming in gives a
        // height of 80 and a range of 5 to 85, so the anchor keeps the same relative position.
        var proportion = (clampedAnchor - current.Minimum) / currentHeight;
        var newHeight = command == VerticalAmplitudeScaleCommand.ZoomIn
            ? currentHeight / ZoomFactor
            : currentHeight * ZoomFactor;
        var newMinimum = clampedAnchor - proportion * newHeight;
        var newMaximum = newMinimum + newHeight;
        // Fails on non-finite results and when rounding leaves the range equal to the current one,
        // which stops the notch loop.
        return double.IsFinite(proportion)
            && double.IsFinite(newHeight)
            && newHeight > 0
            && AmplitudeRange.TryCreate(newMinimum, newMaximum, out transformed)
            && !transformed.Equals(current);
    }

    private static ScaleUpdateResult Apply(
        RecordingDocument document,
        PresentationItemId rowId,
        bool automatic,
        AmplitudeRange range)
    {
        ArgumentNullException.ThrowIfNull(document);
        var presentations = document.State.Presentations;
        var item = presentations.Items.FirstOrDefault(candidate => candidate.Id == rowId);
        if (item is null) return ScaleUpdateResult.Fail("Select an ordinary channel or composite chart first.");

        // A channel row has itself as its single member and a group has its children; any other
        // item type gets no members and fails below.
        IReadOnlyList<ChannelPresentationChannel> members = item switch
        {
            ChannelPresentationChannel channel => [channel],
            ChannelPresentationGroup group => group.Children,
            _ => [],
        };
        // Every member must refer to an existing channel that is not an annotation channel.
        if (
            members.Count == 0
            || members.Any(member =>
                member.SourceChannelIndex < 0
                || member.SourceChannelIndex >= document.Channels.Count
                || document.Channels[member.SourceChannelIndex].IsAnnotation))
            return ScaleUpdateResult.Fail("Select an ordinary channel or composite chart first.");

        if (item is ChannelPresentationChannel { IsCanonical: true } canonical)
        {
            var scale = document.State.AmplitudeScale;
            var channelIndex = canonical.SourceChannelIndex;
            var groupKey = scale.UnitGroupKey(channelIndex);
            // Edits the shared unit group only when coupling is by physical dimension and the
            // channel has a group key; otherwise it edits just that channel.
            var grouped = scale.Coupling == AmplitudeScaleCoupling.SharedByPhysicalDimension
                && groupKey is not null;
            var sourceResult = automatic
                ? grouped ? scale.SetGroupAutomatic(groupKey!) : scale.SetChannelAutomatic(channelIndex)
                : grouped
                ? scale.SetGroupManual(groupKey!, range.Minimum, range.Maximum)
                : scale.SetChannelManual(channelIndex, range.Minimum, range.Maximum);
            // The row is edited only after the source scale edit succeeds.
            if (!sourceResult.Success) return sourceResult;
            var rowResult = automatic
                ? presentations.SetScaleAutomatic(rowId)
                : presentations.SetScaleManual(rowId, range.Minimum, range.Maximum);
            if (!rowResult.Success) return rowResult;
            // Reports a change if either the source scale or the row changed.
            return ScaleUpdateResult.Ok(sourceResult.Changed || rowResult.Changed);
        }

        // Composite groups and non-canonical channel rows change only their own row scale.
        return automatic
            ? presentations.SetScaleAutomatic(rowId)
            : presentations.SetScaleManual(rowId, range.Minimum, range.Maximum);
    }
}
