namespace EDFStudio.App.Services;

/// <summary>Persists an ordered recently-used file list.</summary>
public interface IRecentFileStore
{
    IReadOnlyList<string> Read();

    /// <summary>
    /// The whole list is written at once, and the order given is the order kept.
    /// </summary>
    void Write(IReadOnlyList<string> paths);
}
