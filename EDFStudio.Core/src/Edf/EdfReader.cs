/*
 * Declares the EDF header reader, the EDF reader and a factory that creates readers. A reader
 * receives a file path through Open and exposes recording and channel metadata. It reads physical
 * or digital samples per channel and window, plus annotations. Seek, Tell and Rewind work on a
 * per-channel sample position.
 */
using EDFStudio.Core.Timing;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Edf;

public interface IEdfHeaderReader
{
	EdfHeader Read(string filePath);
}

public interface IEdfReader : IDisposable
{
	RecordingMetadata Recording { get; }
	IReadOnlyList<ChannelMetadata> Channels { get; }

	Task Open(string filePath, CancellationToken cancellationToken = default);
	Task<double[]> ReadPhysicalSamples(int channelIndex, SignalWindow window, CancellationToken cancellationToken = default);
	Task<int[]> ReadDigitalSamples(int channelIndex, SignalWindow window, CancellationToken cancellationToken = default);
	Task<IReadOnlyList<Annotation>> ReadAnnotations(CancellationToken cancellationToken = default);
	void Seek(int channelIndex, long sampleIndex);
	long Tell(int channelIndex);
	void Rewind(int channelIndex);
}

public interface IEdfReaderFactory
{
	IEdfReader Create();
}
