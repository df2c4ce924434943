/*
 * Lists the states a comparison source can be in: available, closed or unavailable.
 */
namespace EDFStudio.Core.Comparison;

public enum ComparisonSourceAvailability
{
	Available,
	Closed,
	Unavailable,
}
