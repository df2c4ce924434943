using System.Reflection;
using System.Text.Json;
using EDFStudio.App.Controls;
using EDFStudio.App.Services;
using EDFStudio.App.Updates;
using EDFStudio.App.ViewModels;

namespace EDFStudio.App.Shell;

/// <summary>
/// The Help menu: update checks (by hand and at start), the availability, download and install
/// steps, the preview-build notices, and About with the third-party licences.
/// </summary>
public partial class MainWindow
{
    private readonly AssemblyApplicationVersionProvider _version = new();
    private UpdateDiscoveryService? _discovery;
    private UpdateCommands? _updates;
    private UpdatePackageDownloader? _downloader;
    private UpdateInstallerCoordinator? _installer;

    /// <summary>
    /// Without readable update settings beside the program the update commands stay unavailable.
    /// </summary>
    private void CreateUpdateServices()
    {
        UpdateSettings settings;
        var transport = new HttpUpdateTransport();
        try
        {
            settings = UpdateSettings.Load();
            // The discovery service refuses settings it cannot use (a feed address that is not https).
            _discovery = new UpdateDiscoveryService(
                transport,
                new NetSparkleEd25519FeedSignatureVerifier(settings.TrustedKeys),
                new UpdateFeedParser(),
                settings.Discovery,
                new FileUpdateHighWaterMarkStore());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or UriFormatException or InvalidOperationException)
        {
            return;
        }

        _updates = new UpdateCommands(_discovery, new FileUpdatePreferencesStore(), _version);
        _downloader = new UpdatePackageDownloader(
            transport,
            new UpdatePackageIdentityVerifier(),
            new NetSparkleEd25519ArtifactSignatureVerifier(settings.TrustedKeys));
        _installer = new UpdateInstallerCoordinator(
            new UpdatePackageIdentityVerifier(),
            new WindowsAuthenticodeVerifier(settings.Publisher),
            new WindowsUpdateInstallerProcess(),
            _version);
    }

    /// <summary>A preview build says so at start; then the automatic check runs when it is on.</summary>
    private async Task StartUpdatesAsync()
    {
        if (_updates is null)
            return;
        if (_version.CurrentVersion.IsPreview && new PreviewNoticeDialog { Owner = this }.ShowDialog() == true)
        {
            await CheckForUpdatesAsync(UpdateCheckIntent.UserInitiated);
            return;
        }

        if (_updates.AutomaticChecks)
            await CheckForUpdatesAsync(UpdateCheckIntent.Scheduled);
    }

    /// <summary>
    /// A check the user asked for always reports its outcome; the automatic one speaks only when
    /// it has an update to offer.
    /// </summary>
    private async Task CheckForUpdatesAsync(UpdateCheckIntent intent)
    {
        if (_updates is null || _downloader is null || _installer is null)
            return;
        UpdateCheckResult result;
        try
        {
            result = await _updates.CheckAsync(intent);
        }
        catch (Exception) when (intent == UpdateCheckIntent.Scheduled)
        {
            return;
        }

        if (_updates.ReleaseToOffer(result) is not { } release)
        {
            if (intent == UpdateCheckIntent.UserInitiated)
                Tell(this, result.Message);
            return;
        }

        // A preview build that a release has overtaken says so before the offer.
        if (_version.CurrentVersion.IsPreview && !release.Version.IsPreview
            && new ObsoletePreviewDialog { Owner = this }.ShowDialog() != true)
            return;

        var offer = new UpdateAvailabilityDialog(UpdateAvailabilityPresentation.Create(_version.CurrentVersion, release)) { Owner = this };
        if (offer.ShowDialog() != true)
            return;
        if (offer.Action == UpdateAvailabilityAction.SkipVersion)
        {
            _updates.SkipVersion(release);
            return;
        }

        var download = new UpdateDownloadDialog(release, _downloader) { Owner = this };
        if (download.ShowDialog() != true || download.Package is not { } package)
            return;
        var installed = await _installer.InstallAsync(package, CancellationToken.None);
        ShowStatus(installed.Status == UpdateInstallStatus.Installed
            ? WorkspaceStatus.Info(installed.Message)
            : WorkspaceStatus.Warning(installed.Message));
        // The installed version starts once this one has closed.
        if (installed.Status == UpdateInstallStatus.Installed && _installer.TryScheduleRestart())
            Close();
    }

    private void ToggleAutomaticUpdateChecks()
    {
        _updates?.ToggleAutomaticChecks();
        RefreshCommandState();
    }

    private void ShowAbout()
    {
        var assembly = typeof(MainWindow).Assembly;
        var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
        // The product's web address, when the build names one; otherwise the installation folder.
        var website = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "Website")?.Value;
        new AboutDialog(new ApplicationAboutInfo(
            string.IsNullOrWhiteSpace(product) || product == assembly.GetName().Name ? ProductTitle : product,
            $"Version {_version.CurrentVersion}",
            copyright ?? string.Empty,
            Uri.TryCreate(website, UriKind.Absolute, out var address) ? address : new Uri(AppContext.BaseDirectory)))
        {
            Owner = this,
        }.ShowDialog();
    }
}
