// Stand-in for Dirkster.AvalonDock's LayoutAnchorableItem: the data context of the tool-pane
// context menu. EDFStudio.App/src/Workbench/AvalonDockWorkbenchHost.cs binds its menu items to
// FloatCommand, DockCommand, DockAsDocumentCommand, AutoHideCommand and HideCommand by name.
using System.Windows.Input;
using AvalonDock.Layout;

namespace AvalonDock.Controls;

/// <summary>The commands of one tool pane, as the anchorable context menu sees them.</summary>
public sealed class LayoutAnchorableItem
{
    internal LayoutAnchorableItem(LayoutAnchorable anchorable)
    {
        Model = anchorable;
        FloatCommand = new Command(
            () => anchorable.Float(),
            () => anchorable.CanFloat && anchorable.IsVisible && !anchorable.IsFloating);
        DockCommand = new Command(
            () =>
            {
                if (anchorable.IsAutoHidden)
                {
                    anchorable.IsAutoHidden = false;
                }
                if (anchorable.IsFloating || anchorable.Parent is LayoutDocumentPane)
                {
                    anchorable.Dock();
                }
            },
            () => anchorable.IsFloating || anchorable.Parent is LayoutDocumentPane || anchorable.IsAutoHidden);
        DockAsDocumentCommand = new Command(
            anchorable.DockAsDocument,
            () => anchorable.IsVisible && anchorable.Parent is not LayoutDocumentPane
                  && anchorable.Root?.Descendents().OfType<LayoutDocumentPane>().Any() == true);
        AutoHideCommand = new Command(
            () => anchorable.IsAutoHidden = !anchorable.IsAutoHidden,
            () => anchorable.CanAutoHide && anchorable.Parent is LayoutAnchorablePane);
        HideCommand = new Command(anchorable.Hide, () => anchorable.CanHide && anchorable.IsVisible);
    }

    public LayoutAnchorable Model { get; }

    public ICommand FloatCommand { get; }

    public ICommand DockCommand { get; }

    public ICommand DockAsDocumentCommand { get; }

    /// <summary>Collapses the pane to its title bar, or pins it open again.</summary>
    public ICommand AutoHideCommand { get; }

    public ICommand HideCommand { get; }

    private sealed class Command(Action execute, Func<bool> canExecute) : ICommand
    {
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => canExecute();

        public void Execute(object? parameter)
        {
            if (canExecute())
            {
                execute();
            }
        }
    }
}
