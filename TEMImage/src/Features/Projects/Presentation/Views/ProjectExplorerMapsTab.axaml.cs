/*
 * Code-behind for a basemap list tab that handles selection, drag-to-reorder and a per-item
 * context menu against the ProjectExplorerViewModel in DataContext. Pressing an item selects it
 * and, with the left button, starts a drag that carries the item under a private format. Drag-over
 * accepts only that format and updates the drop indicator. Drop resolves the target item and calls
 * ReorderBasemaps.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Shared.UI.Controls;

namespace TEMImage.Features.Projects.Presentation.Views;

public partial class ProjectExplorerMapsTab : UserControl
{
    /// <summary>
    /// Drag start, drag-over and drop all check this key, so drags from elsewhere are refused.
    /// </summary>
    private const string BasemapDragFormat = "application/temimage-basemap";

    public ProjectExplorerMapsTab()
    {
        InitializeComponent();
    }

    private async void BasemapItem_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var item = sender as Control;

        // The sender may be the ListBoxItem or a control inside its template, so the code walks up
        // to the item and stops unless it holds a basemap.
        if ((item as ListBoxItem ?? item?.FindAncestorOfType<ListBoxItem>()) is not { DataContext: BasemapListItemViewModel listItem })
        {
            return;
        }

        // Selection comes before the button check, so a right-click also selects the item.
        if (DataContext is ProjectExplorerViewModel owner)
        {
            owner.SelectedBasemap = listItem;
        }

        var properties = e.GetCurrentPoint(this).Properties;

        if (!properties.IsLeftButtonPressed)
        {
            return;
        }

        var data = new DataObject();
        data.Set(BasemapDragFormat, listItem);

        // The flag includes the item itself in the ancestor search, and item is known non-null
        // here.
        await DragReorderFeedback.RunAsync(item.FindAncestorOfType<ListBoxItem>(true), e, data);
    }

    private void BasemapContextMenu_OnOpened(object? sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu contextMenu || DataContext is not ProjectExplorerViewModel owner)
        {
            return;
        }

        // The menu inherits the DataContext of the item it opened on, so opening it selects that
        // item.
        if (contextMenu.DataContext is BasemapListItemViewModel listItem)
        {
            owner.SelectedBasemap = listItem;
        }

        foreach (var menuItem in contextMenu.Items.OfType<MenuItem>())
        {
            if (menuItem.Tag as string == "OpenProviderSettings")
            {
                menuItem.Header = owner.ProviderSettingsMenuHeader;
            }

            // Items with a missing or unknown Tag keep their current Command.
            menuItem.Command = menuItem.Tag as string switch
            {
                "AddApiKey" => owner.AddApiKeyForBasemapCommand,
                "UseExistingProvider" => owner.ResolveUnavailableBasemapCommand,
                "OpenProviderSettings" => owner.OpenBasemapManagerCommand,
                "RemoveFromProject" => owner.RemoveBasemapFromProjectCommand,
                "DismissHint" => owner.DismissUnavailableBasemapHintCommand,
                _ => menuItem.Command
            };
        }
    }

    private void BasemapList_OnDragOver(object? sender, DragEventArgs e)
    {
        var isBasemap = e.Data.Contains(BasemapDragFormat);
        e.DragEffects = isBasemap ? DragDropEffects.Move : DragDropEffects.None;

        if (isBasemap)
        {
            DragReorderFeedback.UpdateOver<ListBoxItem>(e);
        }
        else
        {
            // Foreign data over the list clears any indicator left by an earlier basemap drag.
            ReorderDropIndicator.Clear();
        }

        e.Handled = true;
    }

    private void BasemapList_OnDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not ProjectExplorerViewModel owner)
        {
            return;
        }

        if (!e.Data.Contains(BasemapDragFormat))
        {
            return;
        }

        // The as cast yields null for a payload of another type, and the null check below then
        // skips it.
        var dragged = e.Data.Get(BasemapDragFormat) as BasemapListItemViewModel;

        var target = DragReorderFeedback.ResolveDrop<ListBoxItem>(e, out var insertAfter)?
            .DataContext as BasemapListItemViewModel;

        if (dragged is null || target is null)
        {
            return;
        }

        owner.ReorderBasemaps(dragged, target, insertAfter);
        // The event is marked handled only after a reorder.
        e.Handled = true;
    }
}
