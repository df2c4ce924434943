namespace EDFStudio.Core.Workspace;

/// <summary>
/// Runtime representation-only channel state.
///
/// Channel selection, visibility, and the active channel are
/// representation/interaction state.
///
/// This object only stores View-space channel indices; no View→Source
/// scaling is baked in here.
/// </summary>
public sealed class ChannelViewState
{
    private readonly HashSet<int> _selected = new();
    private readonly HashSet<int> _visible = new();
    private int? _activeChannelIndex;

    public ChannelViewState(int channelCount)
    {
        if (channelCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(channelCount), channelCount, "Channel count cannot be negative.");
        }

        ChannelCount = channelCount;
    }

    /// <summary>Number of channels this runtime state is sized for.</summary>
    public int ChannelCount { get; }

    /// <summary>Selected channel View indices, sorted ascending. No View→Source scaling is applied.</summary>
    public IReadOnlyList<int> SelectedChannels => Sorted(_selected);

    /// <summary>Visible channel View indices, sorted ascending. No View→Source scaling is applied.</summary>
    public IReadOnlyList<int> VisibleChannels => Sorted(_visible);

    /// <summary>
    /// The active channel View index, or <c>null</c> when none is set.
    /// </summary>
    public int? ActiveChannelIndex => _activeChannelIndex;

    public void Select(int index) => _selected.Add(Validate(index));

    /// <summary>
    /// Removing an index that was not selected is a no-op, but an out-of-range index still throws.
    /// </summary>
    public void Deselect(int index) => _selected.Remove(Validate(index));

    /// <summary>
    /// Queries validate too, so asking about an index outside the range throws instead of returning
    /// false.
    /// </summary>
    public bool IsSelected(int index) => _selected.Contains(Validate(index));

    public void ClearSelection() => _selected.Clear();

    public void SetSelection(IEnumerable<int> indices)
    {
        // Every index is checked before the set is cleared, so one bad index leaves the previous
        // selection untouched.
        var validated = ValidateAll(indices);
        _selected.Clear();
        foreach (var index in validated)
        {
            _selected.Add(index);
        }
    }

    public void Show(int index) => _visible.Add(Validate(index));

    public void Hide(int index) => _visible.Remove(Validate(index));

    public void SetVisible(int index, bool visible)
    {
        if (visible)
        {
            Show(index);
        }
        else
        {
            Hide(index);
        }
    }

    public bool IsVisible(int index) => _visible.Contains(Validate(index));

    public void ClearVisible() => _visible.Clear();

    public void SetVisibleChannels(IEnumerable<int> indices)
    {
        // As with selection, validation runs first so a failing index leaves the visible set
        // unchanged.
        var validated = ValidateAll(indices);
        _visible.Clear();
        foreach (var index in validated)
        {
            _visible.Add(index);
        }
    }

    public void SetActiveChannel(int index) => _activeChannelIndex = Validate(index);

    public void ClearActiveChannel() => _activeChannelIndex = null;

    private int Validate(int index)
    {
        // Valid indices are 0 to ChannelCount - 1; with a count of 0 every index is rejected, e.g.
        // count 4 accepts 0..3 and rejects 4.
        if (index < 0 || index >= ChannelCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, $"Channel index must be in [0, {ChannelCount}).");
        }

        return index;
    }

    private List<int> ValidateAll(IEnumerable<int> indices)
    {
        ArgumentNullException.ThrowIfNull(indices);
        var result = new List<int>();
        foreach (var index in indices)
        {
            result.Add(Validate(index));
        }

        return result;
    }

    /// <summary>
    /// Returns a new sorted list each call, so the result is a snapshot that does not track later
    /// changes.
    /// </summary>
    private static IReadOnlyList<int> Sorted(HashSet<int> set)
    {
        var list = set.ToList();
        list.Sort();
        return list;
    }
}
