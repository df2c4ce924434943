// Stand-in for NetSparkle's NetSparkleUpdater.Enums.SecurityMode (package NetSparkleUpdater.SparkleUpdater,
// not served here): only the member EDF Studio passes.
namespace NetSparkleUpdater.Enums;

/// <summary>How strictly signatures are required.</summary>
public enum SecurityMode
{
    /// <summary>Signatures are checked for software downloads (and whatever the caller hands in).</summary>
    OnlyVerifySoftwareDownloads
}
