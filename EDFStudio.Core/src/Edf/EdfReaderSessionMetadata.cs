/*
 * Pairs a recording's metadata with the metadata list for its channels.
 */
namespace EDFStudio.Core.Edf;

public sealed record EdfReaderSessionMetadata(
    RecordingMetadata Recording,
    IReadOnlyList<ChannelMetadata> Channels);
