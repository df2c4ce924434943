/*
 * Enumerates measurement tools and their phases, grouped per tool; only the two-point and region
 * tools have a draft phase. Further enums cover time-delta status and direction, region adjustment
 * parts and region snap modes.
 */
namespace EDFStudio.Core.Measurements;

public enum MeasurementTool
{
	Inactive,
	Point,
	TwoPoint,
	Region
}

public enum MeasurementPhase
{
	Inactive,
	PointEmpty,
	PointCompleted,
	TwoPointEmpty,
	TwoPointDraft,
	TwoPointCompleted,
	RegionEmpty,
	RegionDraft,
	RegionCompleted
}

public enum TimeDeltaStatus
{
	Resolved,
	Unavailable
}

public enum TimeDeltaDirection
{
	Forward,
	Reverse,
	Equal,
	/// <summary>No delta exists yet, or it could not be resolved.</summary>
	NotApplicable
}

public enum RegionAdjustmentPart
{
	Start,
	Body,
	End
}

public enum RegionSnapMode
{
	None,
	ActiveChannelSamples,
	WholeSeconds,
	Epoch10Seconds,
	Epoch30Seconds,
	AnnotationBoundaries
}
