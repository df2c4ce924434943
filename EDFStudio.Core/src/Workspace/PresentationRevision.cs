using System.Globalization;

namespace EDFStudio.Core.Workspace;

/// <summary>
/// The revision of a presentation tree. It moves on whenever the tree content changes, so a
/// snapshot is current only while its revision equals the state's.
/// </summary>
public readonly record struct PresentationRevision(long Value)
{
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}
