using System.Text.Json;

namespace EDFStudio.App.Services;

/// <summary>
/// Keeps the per-recording channel layouts in one file beside the other preference files. A
/// missing or damaged file reads as no layouts, and a failed write leaves the previous file, so a
/// layout problem never stops a recording from opening.
/// </summary>
public sealed class FileChannelLayoutStore : IChannelLayoutStore
{
    private const int Version = 1;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly string _path;

    /// <summary>
    /// A null path uses the per-user local application data folder; tests can pass their own file.
    /// </summary>
    public FileChannelLayoutStore(string? path = null)
    {
        _path = path ?? DefaultPath();
    }

    public static string DefaultPath() => PreferenceFile.DefaultPath("channel-layouts.json");

    public IReadOnlyDictionary<string, ChannelLayoutRecord> Read()
    {
        try
        {
            if (!File.Exists(_path))
                return new Dictionary<string, ChannelLayoutRecord>(StringComparer.Ordinal);
            var document = JsonSerializer.Deserialize<Document>(File.ReadAllBytes(_path), JsonOptions);
            if (document?.Version != Version || document.Layouts is null)
                return new Dictionary<string, ChannelLayoutRecord>(StringComparer.Ordinal);
            // Entries without a layout are dropped; the session looks layouts up by key only.
            return document.Layouts
                .Where(pair => pair.Value is not null)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Dictionary<string, ChannelLayoutRecord>(StringComparer.Ordinal);
        }
    }

    public void Write(IReadOnlyDictionary<string, ChannelLayoutRecord> layouts)
    {
        ArgumentNullException.ThrowIfNull(layouts);
        try
        {
            PreferenceFile.WriteAtomically(_path, JsonSerializer.Serialize(new Document(Version, layouts.ToDictionary()), JsonOptions));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Layout persistence is best-effort: the live layout is unaffected.
        }
    }

    private sealed record Document(int Version, Dictionary<string, ChannelLayoutRecord>? Layouts);
}
