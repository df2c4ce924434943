namespace EDFStudio.App.Updates;

/// <summary>Provides the installed application version.</summary>
public interface IApplicationVersionProvider
{
    /// <summary>
    /// The running installation's version, typed as SemanticUpdateVersion rather than
    /// System.Version.
    /// </summary>
    SemanticUpdateVersion CurrentVersion { get; }
}
