namespace EDFStudio.App.Updates;

/// <summary>Discovers update metadata.</summary>
public interface IUpdateDiscoveryService
{
    /// <summary>
    /// The most recently published check result, or null.
    /// </summary>
    UpdateCheckResult? LastPublishedResult { get; }

    /// <summary>
    /// Returns the result of this check. LastPublishedResult stays null until a result is
    /// published.
    /// </summary>
    Task<UpdateCheckResult> CheckAsync(UpdateCheckRequest request, CancellationToken cancellationToken = default);
}
