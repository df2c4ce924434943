using System.Collections.ObjectModel;
using EDFStudio.Core.Edf;

namespace EDFStudio.Core.Workspace;

/// <summary>
/// One open recording: its identity, file, metadata and channels, which do not change, and its
/// mutable <see cref="State"/>.
/// </summary>
public sealed class RecordingDocument
{
    public RecordingDocument(
        RecordingDocumentId id,
        string filePath,
        RecordingMetadata recording,
        IReadOnlyList<ChannelMetadata> channels)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(channels);
        Id = id;
        FilePath = filePath;
        DisplayName = Path.GetFileName(filePath);
        Recording = recording;
        Channels = new ReadOnlyCollection<ChannelMetadata>(channels.ToArray());
        State = new RecordingDocumentState(id, Channels, recording.TotalDurationSeconds);
    }

    public RecordingDocumentId Id { get; }

    public string FilePath { get; }

    /// <summary>The file name, shown as the document's title.</summary>
    public string DisplayName { get; }

    public RecordingMetadata Recording { get; }

    public IReadOnlyList<ChannelMetadata> Channels { get; }

    public RecordingDocumentState State { get; }
}
