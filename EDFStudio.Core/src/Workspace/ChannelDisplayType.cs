/*
 * Enumerates channel display styles. Explicit values keep each style's number stable if members
 * are reordered.
 */
using EDFStudio.Core.Scale;
using EDFStudio.Core.Edf;

namespace EDFStudio.Core.Workspace;

public enum ChannelDisplayType
{
	Line = 0,
	Step = 1,
	CirclePoints = 2,
	CrossPoints = 3,
	LineWithCirclePoints = 4,
	LineWithCrossPoints = 5,
	ImpulseStem = 6,
	FilledArea = 7,
	Spectrogram = 8
}
