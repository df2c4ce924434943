using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// A request to make a source channel active (label click, row click, right-click, region start or
/// fit click). Rows drawn from a presentation also name the row and its member trace.
/// </summary>
public sealed class WaveformChannelActivationEventArgs : EventArgs
{
    public WaveformChannelActivationEventArgs(int sourceChannelIndex)
    {
        SourceChannelIndex = sourceChannelIndex;
    }

    public WaveformChannelActivationEventArgs(int sourceChannelIndex, PresentationItemId rowId, PresentationItemId memberId)
    {
        SourceChannelIndex = sourceChannelIndex;
        RowId = rowId;
        MemberId = memberId;
    }

    public int SourceChannelIndex { get; }

    /// <summary>The presentation row, or null when the surface shows plain series.</summary>
    public PresentationItemId? RowId { get; }

    /// <summary>The row's member trace, or null when the surface shows plain series.</summary>
    public PresentationItemId? MemberId { get; }
}
