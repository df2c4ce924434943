// Stand-in for NetSparkle's NetSparkleUpdater.Enums.ValidationResult (package NetSparkleUpdater.SparkleUpdater,
// not served here): the result EDF Studio accepts and the one a failing check returns.
namespace NetSparkleUpdater.Enums;

/// <summary>The outcome of a signature check.</summary>
public enum ValidationResult
{
    /// <summary>The signature does not verify with the public key, or there is no key.</summary>
    Invalid,

    /// <summary>The signature verifies with the public key.</summary>
    Valid
}
