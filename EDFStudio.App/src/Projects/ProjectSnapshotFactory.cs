/*
 * Builds a serializable project snapshot from the documents open in a recording workspace. For
 * each opened document it derives a path-based recording id, asks the reference service for a
 * source reference, and copies the document's navigation state and channel presentation tree into
 * plain project records. Presentation capture walks each top-level node of one tree snapshot,
 * expands groups into their child channels, and reads scale, style, pin, visibility and selection
 * from that same snapshot. The active document's id comes from the same id function as the
 * recording entries.
 */
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;
using System.Security.Cryptography;
using System.Text;

namespace EDFStudio.App.Projects;

public sealed class ProjectSnapshotFactory : IProjectSnapshotFactory
{
    /// <summary>
    /// Creates the per-recording source reference that is stored alongside each captured
    /// presentation.
    /// </summary>
    private readonly RecordingReferenceService _references;

    public ProjectSnapshotFactory(RecordingReferenceService references)
    {
        _references = references ?? throw new ArgumentNullException(nameof(references));
    }

    public async Task<EdfWorkbenchProject> CreateAsync(
        string projectPath,
        string projectId,
        RecordingWorkspace workspace,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        List<ProjectRecording> recordings = new(workspace.DocumentCount);
        foreach (RecordingDocument document in workspace.OpenedDocuments)
        {
            // Checked before each awaited reference call, so a cancelled request throws and no
            // partial project is returned.
            cancellationToken.ThrowIfCancellationRequested();
            // The id depends only on the file path, so reopening the same file yields the same id.
            string recordingId = StableRecordingId(document.FilePath);
            ProjectRecordingReference reference = await _references
                .CreateAsync(
                    projectPath,
                    document.FilePath,
                    RecordingReferenceService.Describe(document),
                    recordingId,
                    cancellationToken)
                .ConfigureAwait(false);
            recordings.Add(new ProjectRecording
            {
                Id = recordingId,
                Source = reference,
                Presentation = CapturePresentation(document)
            });
        }

        return new EdfWorkbenchProject
        {
            ProjectId = projectId,
            Workspace = new ProjectWorkspace
            {
                ActiveRecordingId = workspace.ActiveDocument is null
                    ? null
                    : StableRecordingId(workspace.ActiveDocument.FilePath),
                Recordings = recordings
            }
        };
    }

    /// <summary>
    /// Paths that differ only in letter case or trailing separators map to the same id. SHA-256
    /// gives 64 hex characters; only the first 32 are kept, so every id is "recording-" plus 32
    /// uppercase hex digits, 42 characters in all.
    /// </summary>
    public static string StableRecordingId(string path)
    {
        string fullPath = Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        byte[] bytes = Encoding.UTF8.GetBytes(fullPath);
        string hash = Convert.ToHexString(SHA256.HashData(bytes));
        return "recording-" + hash[..32];
    }

    private static ProjectRecordingPresentation CapturePresentation(
        RecordingDocument document)
    {
        ChannelPresentationTreeSnapshot snapshot = document.State.Presentations.CaptureSnapshot();
        // CaptureChannel indexes this list by each channel's SourceChannelIndex, so every index
        // must fall within its range or that lookup throws.
        IReadOnlyList<string> sourceIds = EDFStudio.App.Services.ChannelLayoutSession
            .ChannelKeys(document.Channels);
        return new ProjectRecordingPresentation
        {
            Navigation = CaptureNavigation(document),
            ActiveRowId = Id(snapshot.ActiveRowId),
            ActiveMemberId = Id(snapshot.ActiveMemberId),
            Nodes = snapshot.Items.Select(node => CaptureNode(node, snapshot, sourceIds)).ToArray()
        };
    }

    /// <summary>
    /// Each value is null when the document has no window, cursor or selected region.
    /// </summary>
    private static ProjectNavigationPresentation CaptureNavigation(RecordingDocument document)
    {
        RecordingNavigationState navigation = document.State.Navigation;
        SelectedTimeRegion? selection = document.State.SelectedRegion;
        return new ProjectNavigationPresentation
        {
            WindowStartSeconds = navigation.Window?.StartSeconds,
            WindowDurationSeconds = navigation.Window?.DurationSeconds,
            CursorSeconds = navigation.Cursor?.Seconds,
            SelectionStartSeconds = selection?.Start.Seconds,
            SelectionEndSeconds = selection?.End.Seconds
        };
    }

    private static ProjectPresentationNode CaptureNode(
        ChannelPresentationNode node,
        ChannelPresentationTreeSnapshot snapshot,
        IReadOnlyList<string> sourceIds)
    {
        // A lone channel is wrapped in a one-element list so both node kinds fill Channels the
        // same way; any node that is not a channel is cast to a group, and that cast throws for
        // other node types.
        IReadOnlyList<ChannelPresentationChannel> channels = node is ChannelPresentationChannel channel
            ? [channel]
            : ((ChannelPresentationGroup)node).Children;
        // Scale is read per node, group or channel, while style is read per channel in
        // CaptureChannel.
        EDFStudio.Core.Scale.ChannelScaleSetting scale = snapshot.GetScaleSetting(node.Id);
        return new ProjectPresentationNode
        {
            Id = Id(node.Id),
            Kind = node is ChannelPresentationGroup ? "group" : "channel",
            DisplayName = (node as ChannelPresentationGroup)?.DisplayName,
            IsCopy = (node as ChannelPresentationGroup)?.IsCopy ?? false,
            IsPinned = snapshot.IsPinned(node.Id),
            IsSelected = snapshot.IsSelected(node.Id),
            Scale = new ProjectAmplitudeScale
            {
                Mode = scale.Mode == EDFStudio.Core.Scale.AmplitudeScaleMode.Manual
                    ? "manual"
                    : "automatic",
                Minimum = scale.ManualRange?.Minimum,
                Maximum = scale.ManualRange?.Maximum
            },
            Channels = channels.Select(item => CaptureChannel(item, snapshot, sourceIds)).ToArray()
        };
    }

    private static ProjectPresentationChannel CaptureChannel(
        ChannelPresentationChannel channel,
        ChannelPresentationTreeSnapshot snapshot,
        IReadOnlyList<string> sourceIds)
    {
        ChannelVisualizationStyle style = snapshot.GetVisualizationStyle(channel.Id);
        return new ProjectPresentationChannel
        {
            Id = Id(channel.Id),
            SourceChannelId = sourceIds[channel.SourceChannelIndex],
            SourceChannelIndex = channel.SourceChannelIndex,
            IsCanonical = channel.IsCanonical,
            IsVisible = snapshot.IsVisible(channel.Id),
            IsSelected = snapshot.IsSelected(channel.Id),
            Style = new ProjectChannelStyle
            {
                DisplayType = style.DisplayType.ToString(),
                UsesDefaultColor = style.UsesDefaultColor,
                Red = style.Color.Red,
                Green = style.Color.Green,
                Blue = style.Color.Blue,
                LineWidth = style.LineWidth,
                PointSize = style.PointSize
            }
        };
    }

    /// <summary>
    /// Null stays null; otherwise the inner value is formatted with the invariant culture, so a
    /// value of 7 becomes "item-7".
    /// </summary>
    private static string? Id(PresentationItemId? id)
    {
        return id is null
            ? null
            : FormattableString.Invariant($"item-{id.Value.Value}");
    }
}
