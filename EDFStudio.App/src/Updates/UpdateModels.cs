using System.Globalization;
using System.Security.Cryptography.X509Certificates;

namespace EDFStudio.App.Updates;

/// <summary>
/// What to check. A record, so <see cref="UpdateDiscoveryService"/> can tell an identical request
/// that is still running from a new one.
/// </summary>
public sealed record UpdateCheckRequest(UpdateChannel Channel, UpdateCheckIntent Intent, SemanticUpdateVersion CurrentVersion);

/// <summary>The outcome of one update check; <see cref="Release"/> is set only when an update is available.</summary>
public sealed record UpdateCheckResult(
    Guid OperationId,
    UpdateChannel Channel,
    UpdateCheckIntent Intent,
    UpdateCheckStatus Status,
    DateTimeOffset CompletedAt,
    string Message,
    string Category,
    UpdateRelease? Release);

/// <summary>
/// One release listed in a verified feed: its installer address, the size, SHA-256 and Ed25519
/// signature the download must match, and what the availability dialog shows.
/// </summary>
public sealed record UpdateRelease(
    SemanticUpdateVersion Version,
    Uri DownloadUri,
    long Size,
    string Sha256,
    string Signature,
    DateTimeOffset? PublishedAt,
    string ReleaseNotes,
    bool IsCritical);

/// <summary>The highest feed sequence and release version verified so far on a channel.</summary>
public sealed record UpdateHighWaterMark(long Sequence, SemanticUpdateVersion HighestVersion);

/// <summary>A feed whose signature verified and whose content parsed.</summary>
public sealed record ParsedUpdateFeed(long Sequence, IReadOnlyList<UpdateRelease> Releases);

/// <summary>A feed or package request that failed; <see cref="Failure"/> says how.</summary>
public sealed class UpdateTransportException : Exception
{
    public UpdateTransportException(UpdateTransportFailure failure, string message, Exception? innerException = null)
        : base(message, innerException) => Failure = failure;

    public UpdateTransportFailure Failure { get; }
}

/// <summary>An open package download: its content stream and, when the server states it, its length.</summary>
public sealed class UpdatePackageResponse : IAsyncDisposable
{
    private readonly IDisposable? _owner;

    public UpdatePackageResponse(Stream content, long? length, IDisposable? owner = null)
    {
        Content = content ?? throw new ArgumentNullException(nameof(content));
        Length = length;
        _owner = owner;
    }

    public Stream Content { get; }

    public long? Length { get; }

    public async ValueTask DisposeAsync()
    {
        await Content.DisposeAsync().ConfigureAwait(false);
        _owner?.Dispose();
    }
}

/// <summary>Download progress in bytes; determinate when the total size is known.</summary>
public sealed record UpdateDownloadProgress(string Message, long BytesReceived, long? TotalBytes)
{
    public bool IsDeterminate => TotalBytes is > 0;

    public double Percentage => TotalBytes is > 0 and var total ? Math.Clamp(100.0 * BytesReceived / total, 0, 100) : 0;
}

/// <summary>The end of a download attempt; <see cref="Package"/> is set only when it succeeded.</summary>
public sealed record UpdateDownloadResult(UpdateDownloadStatus Status, string UserMessage, VerifiedUpdatePackage? Package = null)
{
    public bool Success => Status == UpdateDownloadStatus.Ready && Package is not null;
}

/// <summary>
/// A downloaded installer whose size, SHA-256 and Ed25519 signature matched its release. Only the
/// downloader creates one.
/// </summary>
public sealed class VerifiedUpdatePackage
{
    internal VerifiedUpdatePackage(UpdateRelease release, string filePath)
    {
        Release = release;
        FilePath = filePath;
    }

    public UpdateRelease Release { get; }

    public string FilePath { get; }
}

/// <summary>The end of an install attempt.</summary>
public sealed record UpdateInstallResult(UpdateInstallStatus Status, string Message);

/// <summary>The user's update settings: automatic checks, channel and a version chosen to be skipped.</summary>
public sealed record UpdatePreferences(bool AutomaticChecks, UpdateChannel Channel, SemanticUpdateVersion? SkippedVersion)
{
    public static UpdatePreferences Default { get; } = new(true, UpdateChannel.Stable, null);
}

/// <summary>The prepared texts of the update availability dialog.</summary>
public sealed record UpdateAvailabilityPresentation(
    string InstalledVersion,
    string OfferedVersion,
    string PublicationDate,
    string DownloadSize,
    string ReleaseNotes,
    bool IsCritical,
    bool CanSkip)
{
    /// <summary>A critical release cannot be skipped.</summary>
    public static UpdateAvailabilityPresentation Create(SemanticUpdateVersion installed, UpdateRelease release)
    {
        ArgumentNullException.ThrowIfNull(release);
        return new(
            installed.ToString(),
            release.Version.ToString(),
            release.PublishedAt?.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) ?? "Not stated",
            $"{(double)release.Size / 1_048_576:0.0} MB",
            string.IsNullOrWhiteSpace(release.ReleaseNotes) ? "No release notes were published." : release.ReleaseNotes,
            release.IsCritical,
            !release.IsCritical);
    }
}

/// <summary>What Windows reported for an Authenticode-signed file.</summary>
public sealed record AuthenticodeEvidence(X509Certificate2 Certificate, bool WindowsTrustValid, bool HasTimestamp);

/// <summary>
/// The publisher an installer must be signed by. Empty values reject every certificate
/// (<see cref="AuthenticodePublisherIdentityVerifier"/>).
/// </summary>
public sealed record AuthenticodePublisherIdentity(string ExpectedPublisherName, IReadOnlyList<string> DurableIdentityEkus, bool RequireTimestamp);
