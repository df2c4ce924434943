/*
 * Enumerates amplitude scale modes, channel scale coupling and vertical scale commands.
 */
namespace EDFStudio.Core.Scale;

public enum AmplitudeScaleMode
{
	Automatic,
	Manual
}

public enum AmplitudeScaleCoupling
{
	Independent,
	SharedByPhysicalDimension
}

public enum VerticalAmplitudeScaleCommand
{
	FitVisible,
	ZoomIn,
	ZoomOut
}
