/*
 * Runs update discovery and package download end to end against LoopbackServer. Feeds and packages
 * are signed by a TestSigningKey whose public key is the only trusted one, under KeyId. Feed
 * builds the feed object: schema version, key id, channel, sequence and releases. Release puts a
 * package on the server and describes it by url, size, SHA-256 and signature. The tests cover
 * which release is offered; rejection of a bad signature, a wrong channel, an unknown schema or a
 * replayed sequence; deletion of rejected downloads; version precedence; and the shipped settings.
 */
using System.Security.Cryptography;
using System.Text;
using EDFStudio.App.Updates;
using Xunit;

namespace EDFStudio.Tests.App.Updates;

public sealed class UpdateTests : IDisposable
{
    private const string KeyId = "test-key";
    private readonly LoopbackServer _server = new();
    private readonly TestSigningKey _key = new();
    /// <summary>
    /// A unique folder per test holds downloads and high-water marks. Dispose checks that it exists
    /// because the code under test creates it.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "edfstudio-updates-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        _server.Dispose();
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }

    private static SemanticUpdateVersion V(string text) => SemanticUpdateVersion.Parse(text);

    /// <summary>
    /// The file name comes from the version. The hash is upper-case hex, and the package signature
    /// uses the trusted key unless signedBy is given.
    /// </summary>
    private object Release(string version, byte[] package, TestSigningKey? signedBy = null)
    {
        var name = $"EDFWorkbench-{version}-setup.exe";
        _server.Files[name] = package;
        return new
        {
            version,
            url = _server.Address(name).AbsoluteUri,
            size = package.LongLength,
            sha256 = Convert.ToHexString(SHA256.HashData(package)),
            signature = (signedBy ?? _key).Sign(package),
            notes = "Notes"
        };
    }

    /// <summary>
    /// Schema version 1 is the default.
    /// </summary>
    private object Feed(long sequence, params object[] releases) => Feed(sequence, 1, releases);

    private static object Feed(long sequence, int schemaVersion, params object[] releases) =>
        new { schemaVersion, keyId = KeyId, channel = "stable", sequence, releases };

    /// <summary>
    /// Only _key is trusted. The stable and preview feeds are served as stable.json and
    /// preview.json.
    /// </summary>
    private UpdateDiscoveryService Service(IUpdateHighWaterMarkStore? marks = null) => new(
        new HttpUpdateTransport(),
        new NetSparkleEd25519FeedSignatureVerifier(new Dictionary<string, string> { [KeyId] = _key.PublicKey }),
        new UpdateFeedParser(),
        new UpdateDiscoveryOptions(_server.Address("stable.json"), _server.Address("preview.json")),
        marks);

    /// <summary>
    /// Every check is a user-initiated stable check; the current version defaults to 1.0.0.
    /// </summary>
    private Task<UpdateCheckResult> CheckAsync(UpdateDiscoveryService service, string current = "1.0.0") =>
        service.CheckAsync(new UpdateCheckRequest(UpdateChannel.Stable, UpdateCheckIntent.UserInitiated, V(current)));

    [Fact]
    public async Task Check_OnLoopbackFeed_OffersNewestStableRelease_OrNone()
    {
        // The feed lists 1.1.0 and 1.2.0-preview.1. The stable check offers 1.1.0 even though the
        // preview is newer.
        _key.Publish(_server, "stable.json", Feed(1, Release("1.1.0", [1]), Release("1.2.0-preview.1", [2])));
        using var service = Service();

        var available = await CheckAsync(service);
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, available.Status);
        Assert.Equal(V("1.1.0"), available.Release!.Version);
        Assert.Same(available, service.LastPublishedResult);

        // With 1.1.0 installed, the same feed gives NoUpdate and no release.
        var upToDate = await CheckAsync(service, "1.1.0");
        Assert.Equal(UpdateCheckStatus.NoUpdate, upToDate.Status);
        Assert.Null(upToDate.Release);
    }

    [Fact]
    public async Task Check_RejectsUntrustedSignature_MismatchedFeed_AndUnsupportedSchema()
    {
        using var service = Service();

        // A new, untrusted key signs the feed, so the signature check fails.
        _key.Publish(_server, "stable.json", Feed(1, Release("1.1.0", [1])), signedBy: new TestSigningKey());
        Assert.Equal("feed-signature-invalid", (await CheckAsync(service)).Category);

        // The feed is signed correctly but claims the preview channel while being fetched as
        // stable, so it is rejected as a trust mismatch.
        _key.Publish(_server, "stable.json", new { schemaVersion = 1, keyId = KeyId, channel = "preview", sequence = 1, releases = new[] { Release("1.1.0", [1]) } });
        var wrongChannel = await CheckAsync(service);
        Assert.Equal((UpdateCheckStatus.SecurityRejected, "feed-trust-mismatch"), (wrongChannel.Status, wrongChannel.Category));

        // Schema version 2 is reported as an unsupported feed, not as a security rejection.
        _key.Publish(_server, "stable.json", Feed(1, 2, Release("1.1.0", [1])));
        var unsupported = await CheckAsync(service);
        Assert.Equal((UpdateCheckStatus.UnsupportedFeed, "feed-format-unsupported"), (unsupported.Status, unsupported.Category));
    }

    [Fact]
    public async Task Check_AfterRestart_RejectsFeedOlderThanTheStoredHighWaterMark()
    {
        var marksPath = Path.Combine(_directory, "update-high-water-marks.json");
        _key.Publish(_server, "stable.json", Feed(5, Release("2.0.0", [1])));
        // The first service records sequence 5 in the marks file. Leaving the using block disposes
        // it before the restart.
        using (var first = Service(new FileUpdateHighWaterMarkStore(marksPath)))
            Assert.Equal(UpdateCheckStatus.UpdateAvailable, (await CheckAsync(first)).Status);

        using var restarted = Service(new FileUpdateHighWaterMarkStore(marksPath));
        // After the restart, sequence 4 is below the stored mark and 5 is equal to it; both are
        // rejected, even with a new release. Only 6 is accepted, so the sequence must rise.
        _key.Publish(_server, "stable.json", Feed(4, Release("2.0.0", [1])));
        Assert.Equal("feed-replay-rejected", (await CheckAsync(restarted)).Category);
        _key.Publish(_server, "stable.json", Feed(5, Release("2.1.0", [1])));
        Assert.Equal("feed-replay-rejected", (await CheckAsync(restarted)).Category);
        _key.Publish(_server, "stable.json", Feed(6, Release("2.0.0", [1])));
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, (await CheckAsync(restarted)).Status);
    }

    [Fact]
    public async Task Download_KeepsVerifiedPackage_AndDeletesTamperedOrUntrustedOne()
    {
        var package = Encoding.UTF8.GetBytes("installer bytes");
        _key.Publish(_server, "stable.json", Feed(1, Release("1.1.0", package)));
        using var service = Service();
        var release = (await CheckAsync(service)).Release!;
        // The downloader checks both the package identity and its signature, trusting the same
        // key, and saves into _directory.
        var downloader = new UpdatePackageDownloader(
            new HttpUpdateTransport(),
            new UpdatePackageIdentityVerifier(),
            new NetSparkleEd25519ArtifactSignatureVerifier(new Dictionary<string, string> { [KeyId] = _key.PublicKey }),
            _directory);
        var progress = new Progress<UpdateDownloadProgress>();

        var verified = await downloader.DownloadAsync(release, progress, CancellationToken.None);
        Assert.True(verified.Success);
        Assert.Equal(package, File.ReadAllBytes(verified.Package!.FilePath));

        // Deleting the good file means the final emptiness check only sees what the failed
        // downloads left behind.
        File.Delete(verified.Package.FilePath);
        // The new bytes have the same length but different content, so the size still matches
        // while the hash and signature do not.
        _server.Files["EDFWorkbench-1.1.0-setup.exe"] = Encoding.UTF8.GetBytes("installer BYTES");
        var tampered = await downloader.DownloadAsync(release, progress, CancellationToken.None);
        Assert.Equal((UpdateDownloadStatus.SecurityRejected, false), (tampered.Status, tampered.Success));

        _server.Files["EDFWorkbench-1.1.0-setup.exe"] = package;
        // The bytes match the hash again, but the signature is from an untrusted key. The download
        // is rejected, no package is returned, and the folder ends up empty.
        var untrusted = await downloader.DownloadAsync(release with { Signature = new TestSigningKey().Sign(package) }, progress, CancellationToken.None);
        Assert.Equal(UpdateDownloadStatus.SecurityRejected, untrusted.Status);
        Assert.Null(untrusted.Package);
        Assert.Empty(Directory.GetFiles(_directory));
    }

    [Fact]
    public void Versions_FollowSemanticPrecedence()
    {
        // Numeric pre-release parts compare as numbers (2 < 10); a pre-release sorts before its
        // release; minor versions compare numerically; build metadata is ignored; an rc counts as
        // a preview; and a two-part version does not parse.
        Assert.True(V("1.2.0-preview.2") < V("1.2.0-preview.10"));
        Assert.True(V("1.2.0-preview.10") < V("1.2.0"));
        Assert.True(V("1.9.0") < V("1.10.0"));
        Assert.Equal(V("1.2.0"), V("1.2.0+build.5"));
        Assert.True(V("1.2.0-rc.1").IsPreview);
        Assert.False(SemanticUpdateVersion.TryParse("1.2", out _));
    }

    [Fact]
    public void ShippedSettings_PointAtTheLoopbackStandIn()
    {
        // Every channel's feed in the shipped settings is on loopback. Every trusted key decodes
        // to 32 bytes, the size of an Ed25519 public key.
        var settings = UpdateSettings.Load();

        Assert.All(Enum.GetValues<UpdateChannel>(), channel => Assert.True(settings.Discovery.FeedFor(channel).IsLoopback));
        Assert.All(settings.TrustedKeys.Values, key => Assert.Equal(32, Convert.FromBase64String(key).Length));
    }
}
