namespace EDFStudio.Rendering;

/// <summary>
/// Tells a click on a channel row from a drag: a press on a channel begins it, pointer moves past
/// the drag distance mark it as a drag, and a release completes it as a click only when it stayed
/// below that distance and ended on the channel it began on.
/// </summary>
public sealed class WaveformClickGestureState
{
    private int _channelIndex;
    private double _startX;
    private double _startY;

    /// <summary>True between a press and its completion or cancel.</summary>
    public bool IsActive { get; private set; }

    /// <summary>True once the pointer moved further than the drag distance since the press.</summary>
    public bool HasCrossedDragThreshold { get; private set; }

    /// <summary>Begins tracking a press on a channel; false while another press is tracked.</summary>
    public bool TryBegin(int channelIndex, double x, double y)
    {
        if (IsActive)
        {
            return false;
        }

        IsActive = true;
        HasCrossedDragThreshold = false;
        _channelIndex = channelIndex;
        _startX = x;
        _startY = y;
        return true;
    }

    /// <summary>
    /// Records a pointer position; a move beyond either minimum distance marks the press as a drag
    /// for the rest of the gesture.
    /// </summary>
    public void Update(double x, double y, double minimumHorizontalDistance, double minimumVerticalDistance)
    {
        if (!IsActive)
        {
            return;
        }

        if (Math.Abs(x - _startX) > minimumHorizontalDistance || Math.Abs(y - _startY) > minimumVerticalDistance)
        {
            HasCrossedDragThreshold = true;
        }
    }

    /// <summary>
    /// Ends the gesture; true with the pressed channel when it was a click released on that same
    /// channel. A null release (outside every channel) never completes.
    /// </summary>
    public bool TryComplete(int? releasedChannelIndex, out int channelIndex)
    {
        channelIndex = _channelIndex;
        var clicked = IsActive && !HasCrossedDragThreshold && releasedChannelIndex == _channelIndex;
        Cancel();
        return clicked;
    }

    /// <summary>Abandons the gesture without a click.</summary>
    public void Cancel()
    {
        IsActive = false;
        HasCrossedDragThreshold = false;
    }
}
