using EDFStudio.App.Updates;

namespace EDFStudio.App.Shell;

/// <summary>
/// The Help menu's update commands over the discovery service and the stored update preferences:
/// a check for the preferred channel, which results are worth offering, skipping a version, and
/// the automatic check at start.
/// </summary>
public sealed class UpdateCommands
{
    private readonly IUpdateDiscoveryService _discovery;
    private readonly IUpdatePreferencesStore _preferences;
    private readonly IApplicationVersionProvider _version;

    public UpdateCommands(
        IUpdateDiscoveryService discovery,
        IUpdatePreferencesStore preferences,
        IApplicationVersionProvider version)
    {
        _discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
        _version = version ?? throw new ArgumentNullException(nameof(version));
    }

    public SemanticUpdateVersion CurrentVersion => _version.CurrentVersion;

    public bool AutomaticChecks => _preferences.Read().AutomaticChecks;

    public Task<UpdateCheckResult> CheckAsync(UpdateCheckIntent intent, CancellationToken cancellationToken = default)
        => _discovery.CheckAsync(new UpdateCheckRequest(_preferences.Read().Channel, intent, CurrentVersion), cancellationToken);

    /// <summary>
    /// The release to offer in the availability dialog, or null. A check the user asked for offers
    /// any available update; the automatic check stays silent about a version the user skipped.
    /// </summary>
    public UpdateRelease? ReleaseToOffer(UpdateCheckResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.Status != UpdateCheckStatus.UpdateAvailable || result.Release is not { } release)
            return null;
        return result.Intent == UpdateCheckIntent.Scheduled && _preferences.Read().SkippedVersion == release.Version
            ? null
            : release;
    }

    public void SkipVersion(UpdateRelease release)
    {
        ArgumentNullException.ThrowIfNull(release);
        _preferences.Write(_preferences.Read() with { SkippedVersion = release.Version });
    }

    /// <summary>Flips the automatic check at start; returns the new setting.</summary>
    public bool ToggleAutomaticChecks()
    {
        var preferences = _preferences.Read();
        _preferences.Write(preferences with { AutomaticChecks = !preferences.AutomaticChecks });
        return !preferences.AutomaticChecks;
    }
}
