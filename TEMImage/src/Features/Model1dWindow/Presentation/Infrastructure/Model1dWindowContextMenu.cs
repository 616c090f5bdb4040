/*
 * Builds the Model1dWindow context menu in the shared container under Key. It has a reset-view
 * item and a clear-all item with a separator between them, and each item is bound by property name
 * to a command on the window's view model. The registration runs in the static constructor, which
 * executes once, before the class is first used.
 */
using TEMImage.Lang;
using TEMImage.Shared.UI.ContextMenu;
using Avalonia.Controls;

namespace TEMImage.Features.Model1dWindow.Presentation.Infrastructure;

public static class Model1dWindowContextMenu
{
    public const string Key = "Model1dWindow";

    static Model1dWindowContextMenu()
    {
        ContextMenuContainer.Register(Key, b => b
            .ItemWithAutoCommandHost(
                Resources.ContextMenu_ResetView,
                commandPropertyName: nameof(Features.Model1dWindow.Presentation.ViewModels.Model1dWindowViewModel.ResetViewCommand),
                icon: "reset_axis_ext")
            .Separator()
            .ItemWithAutoCommandHost(
                Resources.Model1dWindow_ClearAll,
                commandPropertyName: nameof(Features.Model1dWindow.Presentation.ViewModels.Model1dWindowViewModel.ClearAllCommand),
                icon: "delete_cross_ext")
            .Build());
    }

    /// <summary>
    /// The body does nothing. Calling this method only ensures that the static constructor has run
    /// and the menu is registered.
    /// </summary>
    public static void EnsureRegistered()
    {
    }
}
