namespace EDFStudio.Core.Diagnostics;

/// <summary>
/// A named, scenario- and metric-specific threshold a benchmark result is
/// checked against. The threshold is static configuration — never derived
/// from the measured result itself.
/// </summary>
public sealed class PerformanceBudget
{
    /// <summary>
    /// Upper bound on any threshold — a deliberately blunt guard, prevents a
    /// nonsense/unit-confused value from silently passing every run.
    /// </summary>
    public const double MaxLimit = 1_000_000_000_000.0;

    /// <summary>
    /// Every argument is validated before any property is set, so an instance never holds an
    /// invalid value.
    /// </summary>
    public PerformanceBudget(
        string name,
        WorkloadScenarioKind scenario,
        PerformanceBudgetKind kind,
        double limit,
        string unit)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A budget needs a non-empty name.", nameof(name));
        }

        if (string.IsNullOrWhiteSpace(unit))
        {
            throw new ArgumentException("A budget needs a non-empty unit.", nameof(unit));
        }

        // NaN compares false with every bound, so it would get past both range checks below
        // without this test.
        if (double.IsNaN(limit) || double.IsInfinity(limit))
        {
            throw new ArgumentOutOfRangeException(nameof(limit), limit, "The budget limit must be a finite number.");
        }

        if (limit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(limit), limit, "The budget limit must be positive.");
        }

        // MaxLimit itself is accepted, so 1_000_000_000_000 passes and anything larger throws.
        if (limit > MaxLimit)
        {
            throw new ArgumentOutOfRangeException(
                nameof(limit),
                limit,
                $"The budget limit is unrealistically large (> {MaxLimit:0.#}).");
        }

        Name = name;
        Scenario = scenario;
        Kind = kind;
        Limit = limit;
        Unit = unit;
    }

    public string Name { get; }

    public WorkloadScenarioKind Scenario { get; }

    public PerformanceBudgetKind Kind { get; }

    public double Limit { get; }

    public string Unit { get; }

    /// <summary>
    /// Inclusive pass condition — a result is only over budget when it is
    /// strictly greater than the configured threshold.
    /// </summary>
    public bool IsWithin(double observed) => observed <= Limit;

    /// <summary>
    /// The limit is rounded to at most three decimals in this text, so 12.34567 prints as 12.346
    /// while IsWithin still uses the full value.
    /// </summary>
    public override string ToString() => $"{Name} [{Scenario}/{Kind}] <= {Limit:0.###} {Unit}";
}
