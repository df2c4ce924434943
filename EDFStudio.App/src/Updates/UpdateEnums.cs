/*
 * Declares the states of the update flow: the user's answer to an available update, the channel,
 * why a check ran, the statuses of checking, downloading and installing, and the transport failure
 * categories. Security rejections are kept separate from temporary failures throughout.
 */
namespace EDFStudio.App.Updates;

public enum UpdateAvailabilityAction
{
    Later,
    Download,
    SkipVersion
}

public enum UpdateChannel
{
    Stable,
    Preview
}

public enum UpdateCheckIntent
{
    UserInitiated,
    Scheduled
}

public enum UpdateCheckStatus
{
    NoUpdate,
    UpdateAvailable,
    UnsupportedFeed,
    TemporaryFailure,
    SecurityRejected,
    Cancelled
}

public enum UpdateDownloadStatus
{
    Downloading,
    Verifying,
    Ready,
    Cancelled,
    TemporaryFailure,
    SecurityRejected
}

public enum UpdateInstallStatus
{
    Installed,
    Cancelled,
    Failed,
    DowngradeBlocked,
    UnsupportedSystem,
    InvalidPackage,
    AlreadyHandled
}

public enum UpdateTransportFailure
{
    Temporary,
    Security,
    TooLarge
}
