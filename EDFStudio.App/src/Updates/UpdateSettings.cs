using System.Text.Json;

namespace EDFStudio.App.Updates;

/// <summary>
/// The update settings shipped beside the program in <c>update-settings.json</c>: the feed address of
/// each channel, the trusted Ed25519 feed and package keys (key id → Base64 public key) and the
/// Authenticode publisher an installer must be signed by. As shipped they point at the local
/// stand-in of the update server (<c>stubs/update-feed</c>).
/// </summary>
public sealed record UpdateSettings(
    UpdateDiscoveryOptions Discovery,
    IReadOnlyDictionary<string, string> TrustedKeys,
    AuthenticodePublisherIdentity Publisher)
{
    public const string FileName = "update-settings.json";

    public static string DefaultPath() => Path.Combine(AppContext.BaseDirectory, FileName);

    /// <summary>
    /// Reads the settings file; a missing or malformed file throws (<see cref="IOException"/>,
    /// <see cref="JsonException"/> or <see cref="InvalidDataException"/>), and then updates stay off.
    /// </summary>
    public static UpdateSettings Load(string? path = null)
    {
        using var stream = File.OpenRead(path ?? DefaultPath());
        var file = JsonSerializer.Deserialize<SettingsFile>(stream, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        }) ?? throw new InvalidDataException("The update settings are empty.");

        if (file.Feeds?.Stable is not { } stable || file.Feeds.Preview is not { } preview)
            throw new InvalidDataException("The update settings name no feed for each channel.");
        var discovery = new UpdateDiscoveryOptions(new Uri(stable, UriKind.Absolute), new Uri(preview, UriKind.Absolute));
        return new UpdateSettings(
            discovery,
            new Dictionary<string, string>(file.TrustedKeys ?? [], StringComparer.Ordinal),
            new AuthenticodePublisherIdentity(
                file.Publisher?.Name ?? string.Empty,
                file.Publisher?.DurableIdentityEkus ?? [],
                file.Publisher?.RequireTimestamp ?? true));
    }

    private sealed record SettingsFile(FeedsSection? Feeds, Dictionary<string, string>? TrustedKeys, PublisherSection? Publisher);

    private sealed record FeedsSection(string? Stable, string? Preview);

    private sealed record PublisherSection(string? Name, string[]? DurableIdentityEkus, bool? RequireTimestamp);
}
