/*
 * Enums for region editing: which pair of start, end and duration an edit is based on, how region
 * times display, and the states of a time delta and of region statistics.
 */
namespace EDFStudio.App.ViewModels;

public enum RegionEditBasis
{
    StartAndEnd,
    StartAndDuration,
    EndAndDuration,
}

public enum RegionTimeDisplayMode
{
    Seconds,
    ElapsedTime,
    ActiveChannelSamples,
}

public enum TimeDeltaKind
{
    Empty,
    Waiting,
    Resolved,
    Unavailable,
}

public enum RegionStatisticsKind
{
    Empty,
    Loading,
    Resolved,
    Unavailable,
    Error,
}
