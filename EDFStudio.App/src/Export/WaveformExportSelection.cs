using EDFStudio.Core.Signals;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Export;

/// <summary>
/// Builds a <see cref="VisibleSignalRequest"/> for the current viewport using the
/// presentation-driven visibility and subtree ordering of the channel presentation tree.
/// </summary>
public static class WaveformExportSelection
{
    /// <summary>
    /// Creates a request for the document's active time window over visible source
    /// channels in subtree render order. Returns <c>false</c> when no window is
    /// active or the current presentation state selects no visible source channel.
    /// </summary>
    public static bool TryBuild(RecordingDocument document, out VisibleSignalRequest? request, out int excludedCompositeRows)
    {
        ArgumentNullException.ThrowIfNull(document);

        var window = document.State.Window;
        if (window is null)
        {
            request = null;
            excludedCompositeRows = 0;
            return false;
        }

        return TryBuild(document, window, out request, out excludedCompositeRows);
    }

    /// <summary>
    /// Creates a request for an explicit time window. Does not modify document state.
    /// </summary>
    public static bool TryBuild(
        RecordingDocument document,
        ActiveTimeWindow window,
        out VisibleSignalRequest? request,
        out int excludedCompositeRows)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(window);

        request = null;
        excludedCompositeRows = 0;

        // Work from one captured snapshot so visibility and order stay consistent even if the
        // presentation tree changes during the walk.
        var snapshot = document.State.Presentations.CaptureSnapshot();
        var seen = new HashSet<int>();
        var ordered = new List<int>();

        foreach (var node in snapshot.Items)
        {
            switch (node)
            {
                // Only leaf rows contribute source channels; their snapshot order is the subtree
                // render order.
                case ChannelPresentationChannel row:
                    if (!snapshot.IsVisible(row.Id))
                    {
                        continue;
                    }

                    var sourceIndex = row.SourceChannelIndex;
                    // Rows pointing outside the channel list or at annotation channels carry no
                    // exportable samples and are dropped.
                    if (sourceIndex < 0
                        || sourceIndex >= document.Channels.Count
                        || document.Channels[sourceIndex].IsAnnotation)
                    {
                        continue;
                    }

                    // A source channel shown by several rows is exported once, at its first
                    // position.
                    if (seen.Add(sourceIndex))
                    {
                        ordered.Add(sourceIndex);
                    }

                    break;

                // Groups with at least one visible child are composite rows that cannot be
                // exported as source samples; the caller only gets their count.
                case ChannelPresentationGroup group:
                    var hasVisibleChild = group.Children.Any(child => snapshot.IsVisible(child.Id));
                    if (hasVisibleChild)
                    {
                        excludedCompositeRows++;
                    }

                    break;
            }
        }

        // Nothing selected yields false with a null request and whatever composite count was
        // gathered.
        if (ordered.Count == 0)
        {
            return false;
        }

        request = VisibleSignalRequest.CreateInOrder(document.Id, window, document.Channels, ordered);
        // The request may still drop channels, so success depends on its final channel count.
        return request.Channels.Count > 0;
    }
}
