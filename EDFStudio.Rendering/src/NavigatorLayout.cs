namespace EDFStudio.Rendering;

/// <summary>
/// Pixel geometry of one overview-navigator slider handle: its left edge and
/// width within the overview bitmap.
/// </summary>
public readonly record struct NavigatorLayout(
    double HandleLeft,
    double HandleWidth,
    bool IsMinHandle);
