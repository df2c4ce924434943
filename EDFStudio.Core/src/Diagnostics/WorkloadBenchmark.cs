/*
 * Enumerates workload scenario kinds and performance budget kinds for benchmark classification.
 */
namespace EDFStudio.Core.Diagnostics;

public enum WorkloadScenarioKind
{
	Cold,
	Warm,
	Repeated
}

public enum PerformanceBudgetKind
{
	HardCiGate,
	SmokeGuardrail,
	DiagnosticTrend
}
