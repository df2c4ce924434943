namespace EDFStudio.Core.Diagnostics;

/// <summary>
/// Deterministic, pure classification of one cache/performance access as cold,
/// warm, or repeated. The first access (when no earlier access existed) is
/// Cold; the first visit to any window after that is Warm; revisiting a
/// window already seen is Repeated — regardless of wall-clock time or cache
/// state, so identical call orders always produce identical labels.
/// </summary>
public sealed class WorkloadScenarioClassifier
{
    /// <summary>
    /// Keys are never removed, so labels depend on every earlier call to this instance.
    /// </summary>
    private readonly HashSet<long> _visited = new();
    private bool _anyAccess;

    public WorkloadScenarioKind Classify(long windowKey)
    {
        if (!_anyAccess)
        {
            _anyAccess = true;
            // The first key is recorded, so revisiting it is Repeated. Keys 5, 7, 5 give Cold,
            // Warm, Repeated.
            _visited.Add(windowKey);
            return WorkloadScenarioKind.Cold;
        }

        // HashSet.Add returns false when the key is already present.
        if (!_visited.Add(windowKey))
        {
            return WorkloadScenarioKind.Repeated;
        }

        return WorkloadScenarioKind.Warm;
    }
}
