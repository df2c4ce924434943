using EDFStudio.Core.Edf;

namespace EDFStudio.Rendering;

/// <summary>
/// All source-sample work needed for one row-group waveform read after sharing contiguous channel ranges.
/// </summary>
public sealed record WaveformReadPlan(SignalWindow ReadWindow, long StartSample, int SampleCount);
