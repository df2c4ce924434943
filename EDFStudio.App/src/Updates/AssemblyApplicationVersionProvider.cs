using System.Reflection;

namespace EDFStudio.App.Updates;

/// <summary>
/// Reads the installed version from the application assembly's informational version (the
/// project's <c>Version</c>), falling back to its assembly version.
/// </summary>
public sealed class AssemblyApplicationVersionProvider : IApplicationVersionProvider
{
    public AssemblyApplicationVersionProvider(Assembly? assembly = null)
    {
        assembly ??= typeof(AssemblyApplicationVersionProvider).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (SemanticUpdateVersion.TryParse(informational, out var version))
        {
            CurrentVersion = version;
        }
        else
        {
            var fallback = assembly.GetName().Version ?? new Version(0, 0, 0);
            CurrentVersion = new SemanticUpdateVersion(fallback.Major, fallback.Minor, Math.Max(fallback.Build, 0));
        }
    }

    public SemanticUpdateVersion CurrentVersion { get; }
}
