/*
 * Declares the seams of the update pipeline: fetching feed bytes and verifying their detached
 * signature, downloading a release package with progress, and checking the package by identity,
 * artifact signature and Authenticode. It also covers running the installer elevated, scheduling a
 * restart, and storing update preferences. Every verifier returns a bool, and only the feed
 * verifier also yields the key id it matched.
 */
namespace EDFStudio.App.Updates;

public interface IUpdateArtifactSignatureVerifier
{
    bool Verify(string path, string signature);
}

public interface IUpdateAuthenticodeVerifier
{
    bool Verify(string path);
}

public interface IUpdateFeedSignatureVerifier
{
    bool TryVerify(byte[] content, byte[] detachedSignature, out string keyId);
}

public interface IUpdateFeedTransport
{
    Task<byte[]> GetAsync(Uri uri, CancellationToken cancellationToken);
}

public interface IUpdateInstallerCoordinator
{
    Task<UpdateInstallResult> InstallAsync(VerifiedUpdatePackage package, CancellationToken cancellationToken);

    bool TryScheduleRestart();
}

public interface IUpdateInstallerProcess
{
    /// <summary>
    /// The installer path is run with elevation, and the call completes with an integer result.
    /// </summary>
    Task<int> RunElevatedAsync(string installerPath, CancellationToken cancellationToken);

    bool TryScheduleCleanRestartAfterCurrentProcessExits();
}

public interface IUpdatePackageDownloader
{
    Task<UpdateDownloadResult> DownloadAsync(
        UpdateRelease release,
        IProgress<UpdateDownloadProgress> progress,
        CancellationToken cancellationToken);
}

public interface IUpdatePackageIdentityVerifier
{
    bool Verify(string path, UpdateRelease release);
}

public interface IUpdatePackageTransport
{
    Task<UpdatePackageResponse> OpenAsync(Uri uri, CancellationToken cancellationToken);
}

public interface IUpdatePreferencesStore
{
    UpdatePreferences Read();

    void Write(UpdatePreferences preferences);
}

/// <summary>
/// Declared internal, unlike the other interfaces here, so it is visible only within this assembly.
/// </summary>
internal interface IWindowsAuthenticodeEvidenceReader
{
    bool TryRead(string path, out AuthenticodeEvidence evidence);
}
