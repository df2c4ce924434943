namespace EDFStudio.App.Updates;

/// <summary>Persists one high-water mark per update channel.</summary>
public interface IUpdateHighWaterMarkStore
{
    /// <summary>
    /// Marks are kept per channel, so Stable and Preview are tracked independently.
    /// </summary>
    UpdateHighWaterMark Get(UpdateChannel channel);

    void Set(UpdateChannel channel, UpdateHighWaterMark mark);
}
