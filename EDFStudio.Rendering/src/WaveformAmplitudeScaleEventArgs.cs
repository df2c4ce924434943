using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// A request to rescale the amplitude of one presentation row only; the time window stays.
/// </summary>
public sealed class WaveformAmplitudeScaleEventArgs : EventArgs
{
    public WaveformAmplitudeScaleEventArgs(PresentationItemId rowId)
    {
        RowId = rowId;
    }

    public PresentationItemId RowId { get; }
}
