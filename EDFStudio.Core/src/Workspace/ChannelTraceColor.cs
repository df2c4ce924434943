namespace EDFStudio.Core.Workspace;

/// <summary>
/// The colour of a channel's trace: either the default (the series or theme colour chosen by the
/// renderer) or a custom RGB colour.
/// </summary>
public readonly record struct ChannelTraceColor
{
    private ChannelTraceColor(byte red, byte green, byte blue)
    {
        IsCustom = true;
        Red = red;
        Green = green;
        Blue = blue;
    }

    /// <summary>Uses the series or theme colour; its RGB components are zero and not used.</summary>
    public static ChannelTraceColor Default => default;

    public static ChannelTraceColor Custom(byte red, byte green, byte blue) => new(red, green, blue);

    public bool IsCustom { get; }

    public byte Red { get; }

    public byte Green { get; }

    public byte Blue { get; }
}
