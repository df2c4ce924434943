using System.ComponentModel;
using System.Diagnostics;

namespace EDFStudio.App.Updates;

/// <summary>
/// Installs a verified package once: refuses a version not above the installed one, checks the
/// file again (size, SHA-256, Authenticode publisher) right before running it elevated, and after
/// a successful install can schedule a restart. Installing is Windows-only; elsewhere it fails
/// closed with <see cref="UpdateInstallStatus.UnsupportedSystem"/>.
/// </summary>
public sealed class UpdateInstallerCoordinator : IUpdateInstallerCoordinator
{
    private readonly IUpdatePackageIdentityVerifier _identityVerifier;
    private readonly IUpdateAuthenticodeVerifier _authenticodeVerifier;
    private readonly IUpdateInstallerProcess _process;
    private readonly IApplicationVersionProvider _versionProvider;
    private readonly object _gate = new();
    private bool _started;
    private bool _installed;

    public UpdateInstallerCoordinator(IUpdatePackageIdentityVerifier identityVerifier, IUpdateAuthenticodeVerifier authenticodeVerifier, IUpdateInstallerProcess process, IApplicationVersionProvider versionProvider)
    {
        _identityVerifier = identityVerifier ?? throw new ArgumentNullException(nameof(identityVerifier));
        _authenticodeVerifier = authenticodeVerifier ?? throw new ArgumentNullException(nameof(authenticodeVerifier));
        _process = process ?? throw new ArgumentNullException(nameof(process));
        _versionProvider = versionProvider ?? throw new ArgumentNullException(nameof(versionProvider));
    }

    public async Task<UpdateInstallResult> InstallAsync(VerifiedUpdatePackage package, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (!OperatingSystem.IsWindows())
            return new UpdateInstallResult(UpdateInstallStatus.UnsupportedSystem, "Updates can be installed only on Windows.");
        if (package.Release.Version <= _versionProvider.CurrentVersion)
            return new UpdateInstallResult(UpdateInstallStatus.DowngradeBlocked, $"EDF Workbench {package.Release.Version} is not newer than the installed version.");
        lock (_gate)
        {
            // One installer per run: a second request while one runs or after one succeeded is
            // not started again.
            if (_started)
                return new UpdateInstallResult(UpdateInstallStatus.AlreadyHandled, "An update has already been started.");
            _started = true;
        }

        var keepStarted = false;
        try
        {
            if (!_identityVerifier.Verify(package.FilePath, package.Release) || !_authenticodeVerifier.Verify(package.FilePath))
                return new UpdateInstallResult(UpdateInstallStatus.InvalidPackage, "The update installer is not signed by the expected publisher or has changed since it was downloaded.");

            var exitCode = await _process.RunElevatedAsync(package.FilePath, cancellationToken).ConfigureAwait(false);
            if (exitCode != 0)
                return new UpdateInstallResult(UpdateInstallStatus.Failed, $"The update installer ended with code {exitCode}.");
            keepStarted = _installed = true;
            return new UpdateInstallResult(UpdateInstallStatus.Installed, $"EDF Workbench {package.Release.Version} is installed. Restart to use it.");
        }
        catch (OperationCanceledException)
        {
            return new UpdateInstallResult(UpdateInstallStatus.Cancelled, "The update was not installed.");
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException or PlatformNotSupportedException)
        {
            return new UpdateInstallResult(UpdateInstallStatus.Failed, "The update installer could not be started.");
        }
        finally
        {
            if (!keepStarted)
                lock (_gate) _started = false;
        }
    }

    public bool TryScheduleRestart() => _installed && _process.TryScheduleCleanRestartAfterCurrentProcessExits();
}

/// <summary>
/// Glues <see cref="WindowsAuthenticodeEvidenceReader"/> to <see cref="AuthenticodePublisherIdentityVerifier"/>:
/// a file passes only when Windows trusts its signature and the signer is the configured publisher.
/// Off Windows the reader finds no evidence, so every file fails.
/// </summary>
public sealed class WindowsAuthenticodeVerifier : IUpdateAuthenticodeVerifier
{
    private readonly IWindowsAuthenticodeEvidenceReader _reader;
    private readonly AuthenticodePublisherIdentityVerifier _publisher;

    public WindowsAuthenticodeVerifier(AuthenticodePublisherIdentity expected)
        : this(new WindowsAuthenticodeEvidenceReader(), expected)
    {
    }

    internal WindowsAuthenticodeVerifier(IWindowsAuthenticodeEvidenceReader reader, AuthenticodePublisherIdentity expected)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _publisher = new AuthenticodePublisherIdentityVerifier(expected ?? throw new ArgumentNullException(nameof(expected)));
    }

    public bool Verify(string path)
    {
        if (!_reader.TryRead(path, out var evidence) || evidence is null)
            return false;
        using (evidence.Certificate)
            return _publisher.Verify(evidence.Certificate, evidence.WindowsTrustValid, evidence.HasTimestamp);
    }
}

/// <summary>
/// Runs an installer through the UAC prompt and restarts the program after it exits. Windows-only;
/// elsewhere running throws <see cref="PlatformNotSupportedException"/> and no restart is scheduled.
/// </summary>
public sealed class WindowsUpdateInstallerProcess : IUpdateInstallerProcess
{
    private const int ErrorCancelled = 1223; // the user declined the UAC prompt

    public async Task<int> RunElevatedAsync(string installerPath, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Installers run only on Windows.");
        var isMsi = string.Equals(Path.GetExtension(installerPath), ".msi", StringComparison.OrdinalIgnoreCase);
        var startInfo = new ProcessStartInfo
        {
            FileName = isMsi ? "msiexec.exe" : installerPath,
            Arguments = isMsi ? $"/i \"{installerPath}\"" : string.Empty,
            UseShellExecute = true,
            Verb = "runas"
        };
        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            throw new OperationCanceledException("The elevation prompt was declined.", ex);
        }
        using (process ?? throw new InvalidOperationException("The installer did not start."))
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return process.ExitCode;
        }
    }

    public bool TryScheduleCleanRestartAfterCurrentProcessExits()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } executable)
            return false;
        try
        {
            // A hidden PowerShell waits for this process to end, then starts the program afresh.
            var command = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; Start-Process -FilePath '{executable.Replace("'", "''")}'";
            using var helper = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -WindowStyle Hidden -Command \"{command}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
            return helper is not null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
