/*
 * Lists the rounding choices for sample positions: floor, ceiling or nearest.
 */
namespace EDFStudio.Core.Timing;

public enum SampleRounding
{
	Floor,
	Ceiling,
	Nearest
}
