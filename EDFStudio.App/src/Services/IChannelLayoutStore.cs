namespace EDFStudio.App.Services;

/// <summary>Persists channel layouts keyed by name.</summary>
public interface IChannelLayoutStore
{
    IReadOnlyDictionary<string, ChannelLayoutRecord> Read();

    /// <summary>
    /// Write receives every layout at once, keyed by name, not one entry at a time.
    /// </summary>
    void Write(IReadOnlyDictionary<string, ChannelLayoutRecord> layouts);
}
