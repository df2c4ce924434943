namespace EDFStudio.Core.Measurements;

/// <summary>
/// Operation-local state for one pointer-owned region adjustment. It stores no process-global transient
/// state and does not publish anything, so it is safe to use one instance per measurement surface.
/// </summary>
public sealed class RegionAdjustmentSession
{
    public SelectedTimeRegion? Original { get; private set; }
    public SelectedTimeRegion? Current { get; private set; }
    public RegionAdjustmentPart Part { get; private set; }

    public bool IsActive => Original is not null;

    /// <summary>
    /// Only one adjustment may run at a time; a second begin is refused until Complete or Cancel
    /// resets the session.
    /// </summary>
    public bool TryBegin(SelectedTimeRegion region, RegionAdjustmentPart part)
    {
        ArgumentNullException.ThrowIfNull(region);
        if (IsActive) return false;
        Original = Current = region;
        Part = part;
        return true;
    }

    public bool TryUpdate(SelectedTimeRegion region)
    {
        ArgumentNullException.ThrowIfNull(region);
        // Updates from a different recording are ignored so a drag cannot move the region onto
        // another file.
        if (!IsActive || !region.Recording.Equals(Original!.Recording)) return false;
        Current = region;
        return true;
    }

    public SelectedTimeRegion? Complete()
    {
        if (!IsActive) return null;
        var final = Current;
        Reset();
        return final;
    }

    /// <summary>
    /// Cancel hands back the region as it was when the drag began, so the caller can restore it.
    /// </summary>
    public SelectedTimeRegion? Cancel()
    {
        if (!IsActive) return null;
        var original = Original;
        Reset();
        return original;
    }

    private void Reset()
    {
        Original = Current = null;
    }
}
