namespace EDFStudio.App.Workbench;

/// <summary>
/// Where one tool-pane item docks by default: the edge it sits on, its ordering within
/// that edge's stack, and a relative size weight.
/// </summary>
public sealed class WorkbenchPanePlacement
{
    public WorkbenchPanePlacement(WorkbenchDockZone zone, int stackOrder, double defaultProportion)
    {
        if (stackOrder < 0)
        {
            // Zero is allowed because the order is 0-based. The value is not checked for
            // uniqueness within a zone.
            throw new ArgumentOutOfRangeException(nameof(stackOrder), stackOrder, "Stack order cannot be negative.");
        }

        // Written as a negated comparison so that NaN, which fails every comparison, is rejected
        // together with zero and negative values. Infinity is checked separately because it passes
        // the greater-than test.
        if (!(defaultProportion > 0) || double.IsInfinity(defaultProportion))
        {
            throw new ArgumentOutOfRangeException(nameof(defaultProportion), defaultProportion, "The default proportion must be a finite, positive weight.");
        }

        Zone = zone;
        StackOrder = stackOrder;
        DefaultProportion = defaultProportion;
    }

    public WorkbenchDockZone Zone { get; }

    /// <summary>0-based position within this pane's own edge.</summary>
    public int StackOrder { get; }

    /// <summary>A relative, unitless width (or height) weight; always finite and positive.</summary>
    public double DefaultProportion { get; }
}
