namespace EDFStudio.App.Controls;

/// <summary>
/// User's chosen action when a project recovery candidate is detected.
/// </summary>
public enum ProjectRecoveryChoice
{
    /// <summary>Restore the recovered project document.</summary>
    Restore,

    /// <summary>Discard the recovered document.</summary>
    Discard,

    /// <summary>Defer the decision.</summary>
    NotNow,
}
