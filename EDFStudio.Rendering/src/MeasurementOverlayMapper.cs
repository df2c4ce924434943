/*
 * Turns a measurement session snapshot into the overlays drawn over the visible time window. When
 * there is nothing to draw, or the snapshot belongs to a recording other than the active document,
 * it returns the shared Empty instance. Map picks a builder by snapshot phase: single points and
 * two-point drafts go through PointOverlays, a completed pair through TwoPointOverlays, and region
 * drafts or completed regions through RegionOverlays. The point builders also check recording
 * ownership through BelongsToOwner. Every builder filters by time with the inclusive InWindow and
 * Intersects checks, so nothing wholly outside the window is emitted.
 */
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

public static class MeasurementOverlayMapper
{
    public static MeasurementOverlays Map(RecordingDocumentId? activeDocument,
        MeasurementSessionSnapshot? snapshot, ActiveTimeWindow? visibleWindow)
    {
        // Without both a snapshot and a window there is nothing to position, so the shared empty
        // result is returned.
        if (snapshot is null || visibleWindow is null)
            return MeasurementOverlays.Empty;
        var overlayOwner = snapshot.Owner;
        // The ownership check is skipped when either id is null; for point phases ownership is
        // then left to BelongsToOwner.
        if (activeDocument is not null && overlayOwner is not null
            && !overlayOwner.Equals(activeDocument))
        {
            return MeasurementOverlays.Empty;
        }
        var windowStart = visibleWindow.StartSeconds;
        var windowEnd = visibleWindow.EndSeconds;
        switch (snapshot.Phase)
        {
            // A completed single point gets ordinal 0 and no label, unlike the "1" and "2" labels
            // used by the two-point phases.
            case MeasurementPhase.PointCompleted:
                var completed = snapshot.CompletedPoint;
                return completed is null
                    ? MeasurementOverlays.Empty
                    : PointOverlays(overlayOwner, activeDocument, completed, ordinal: 0, null,
                        windowStart, windowEnd);
            // While the second point is pending, only the first is shown, with the same ordinal 1
            // and label "1" it will have in the completed pair.
            case MeasurementPhase.TwoPointDraft:
                var first = snapshot.FirstPoint;
                return first is null
                    ? MeasurementOverlays.Empty
                    : PointOverlays(overlayOwner, activeDocument, first, ordinal: 1, "1",
                        windowStart, windowEnd);
            case MeasurementPhase.TwoPointCompleted:
                var previewFirst = snapshot.FirstPoint;
                var second = snapshot.SecondPoint;
                return previewFirst is null || second is null
                    ? MeasurementOverlays.Empty
                    : TwoPointOverlays(overlayOwner, activeDocument, previewFirst, second,
                        windowStart, windowEnd);
            case MeasurementPhase.RegionDraft:
                // A region draft needs a start; a missing current position passes null, which
                // RegionOverlays draws as a zero-width, open-ended span. Without a start the case
                // breaks out to the final empty return.
                if (snapshot.RegionDraftStart is { } draftStart)
                {
                    return RegionOverlays(overlayOwner, draftStart.Seconds,
                        snapshot.RegionDraftCurrent?.Seconds, isDraft: true, windowStart, windowEnd);
                }
                break;
            case MeasurementPhase.RegionCompleted:
                var region = snapshot.CompletedRegion;
                return region is null
                    ? MeasurementOverlays.Empty
                    : RegionOverlays(overlayOwner, region.Start.Seconds, region.End.Seconds,
                        isDraft: false, windowStart, windowEnd);
        }
        // Reached for a region draft without a start and for any phase not handled above.
        return MeasurementOverlays.Empty;
    }

    private static MeasurementOverlays PointOverlays(RecordingDocumentId? owner,
        RecordingDocumentId? activeDocument, MeasurementPoint point, int ordinal, string? label,
        double windowStart, double windowEnd)
    {
        // A point from another recording, or one outside the window, yields an empty point list
        // that still carries the owner, so the result reports IsEmpty without being the shared
        // Empty instance.
        if (!BelongsToOwner(point, owner, activeDocument) || !InWindow(point.Time.Seconds,
                windowStart, windowEnd))
        {
            return new MeasurementOverlays(owner, Array.Empty<MeasurementPointOverlay>());
        }
        var overlay = new MeasurementPointOverlay(point.Channel.ChannelIndex, point.Time.Seconds,
            point.Amplitude.Value, ordinal, label);
        return new MeasurementOverlays(owner, new[] { overlay });
    }

    private static MeasurementOverlays TwoPointOverlays(RecordingDocumentId? owner,
        RecordingDocumentId? activeDocument, MeasurementPoint first, MeasurementPoint second,
        double windowStart, double windowEnd)
    {
        // If either point belongs to another recording, the whole pair is dropped, connector
        // included.
        if (!BelongsToOwner(first, owner, activeDocument)
            || !BelongsToOwner(second, owner, activeDocument))
        {
            return MeasurementOverlays.Empty;
        }
        var points = new List<MeasurementPointOverlay>(capacity: 2);
        // Each marker is added only when its own time is in view; the connector is tested
        // separately, so it can be drawn while both markers are off screen.
        if (InWindow(first.Time.Seconds, windowStart, windowEnd))
            points.Add(new MeasurementPointOverlay(first.Channel.ChannelIndex, first.Time.Seconds,
                first.Amplitude.Value, 1, "1"));
        if (InWindow(second.Time.Seconds, windowStart, windowEnd))
            points.Add(new MeasurementPointOverlay(second.Channel.ChannelIndex, second.Time.Seconds,
                second.Amplitude.Value, 2, "2"));
        MeasurementConnectorOverlay? connector = null;
        // The two times are ordered only for the visibility test. The connector keeps
        // first-to-second order, so first at 12 s and second at 8 s gives a connector from 12 to 8
        // that is tested over 8..12.
        var startTime = Math.Min(first.Time.Seconds, second.Time.Seconds);
        var endTime = Math.Max(first.Time.Seconds, second.Time.Seconds);
        if (Intersects(startTime, endTime, windowStart, windowEnd))
        {
            // Both ends of the connector use the first point's channel index.
            connector = new MeasurementConnectorOverlay(first.Channel.ChannelIndex,
                first.Time.Seconds, first.Amplitude.Value,
                second.Time.Seconds, second.Amplitude.Value);
        }
        return new MeasurementOverlays(owner, points, connector);
    }

    private static MeasurementOverlays RegionOverlays(RecordingDocumentId? owner,
        double startSeconds, double? currentSeconds, bool isDraft, double windowStart,
        double windowEnd)
    {
        double rawStart;
        double rawEnd;
        bool endOpen;
        // Example: start 30 and current 10 give rawStart 10, rawEnd 30 and a closed end.
        if (currentSeconds is { } current)
        {
            rawStart = Math.Min(startSeconds, current);
            rawEnd = Math.Max(startSeconds, current);
            endOpen = false;
        }
        else
        {
            // With no current position the span collapses to the start instant and its end counts
            // as open, so no end boundary is shown.
            rawStart = rawEnd = startSeconds;
            endOpen = true;
        }
        if (!Intersects(rawStart, rawEnd, windowStart, windowEnd))
            return new MeasurementOverlays(owner, Array.Empty<MeasurementPointOverlay>());
        // The band is clipped to the window, e.g. raw 10..30 in window 20..60 gives band 20..30, a
        // hidden start boundary and a visible end boundary.
        var bandStart = Math.Max(rawStart, windowStart);
        var bandEnd = Math.Min(rawEnd, windowEnd);
        var startBoundaryVisible = InWindow(rawStart, windowStart, windowEnd);
        var finalEndBoundaryVisible = !endOpen && InWindow(rawEnd, windowStart, windowEnd);
        var span = new MeasurementSpanOverlay(bandStart, bandEnd, rawStart, rawEnd,
            startBoundaryVisible, finalEndBoundaryVisible, isDraft);
        return new MeasurementOverlays(owner, Array.Empty<MeasurementPointOverlay>(),
            connector: null, span);
    }

    private static bool BelongsToOwner(MeasurementPoint point, RecordingDocumentId? owner,
        RecordingDocumentId? activeDocument)
    {
        // The expected recording is the snapshot owner, falling back to the active document; when
        // both are null any point passes.
        var expected = owner ?? activeDocument;
        return expected is null || point.Channel.Recording.Equals(expected);
    }

    /// <summary>
    /// Both ends are inclusive, so a point exactly on a window edge still counts as visible.
    /// </summary>
    private static bool InWindow(double seconds, double windowStart, double windowEnd)
        => seconds >= windowStart && seconds <= windowEnd;

    /// <summary>
    /// Closed-interval overlap: a span that ends exactly at windowStart, or starts exactly at
    /// windowEnd, still intersects.
    /// </summary>
    private static bool Intersects(double start, double end, double windowStart,
        double windowEnd)
        => !(end < windowStart) && !(start > windowEnd);
}
