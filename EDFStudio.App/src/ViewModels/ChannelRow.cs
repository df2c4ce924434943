using System.ComponentModel;
using EDFStudio.Core.Edf;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// One channel of the bound document, tied to the <see cref="ChannelTableController"/> session
/// that made it; visibility and selection are read from and written to the document state through
/// the controller, so a row from an older session reads false and accepts no change.
/// </summary>
public sealed class ChannelRow : INotifyPropertyChanged
{
    private readonly ChannelMetadata _channel;
    private readonly ChannelTableController _controller;
    private readonly int _session;

    public ChannelRow(ChannelMetadata channel, ChannelTableController controller, int session)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _session = session;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Index => _channel.Index;

    public string Label => _channel.Label;

    public string PhysicalDimension => _channel.PhysicalDimension;

    public string TransducerType => _channel.TransducerType;

    public string Prefiltering => _channel.Prefiltering;

    public bool IsAnnotation => _channel.IsAnnotation;

    public bool IsVisible
    {
        get => _controller.IsVisible(_session, Index);
        set => _controller.SetVisible(_session, Index, value);
    }

    public bool IsSelected => _controller.IsSelected(_session, Index);

    internal void RaiseVisibilityChanged() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));

    internal void RaiseSelectionChanged() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
}
