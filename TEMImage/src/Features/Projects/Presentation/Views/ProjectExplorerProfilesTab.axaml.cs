/*
 * Lets the user reorder profiles in a list by dragging. A left-button press selects the row under
 * the pointer and starts a drag that carries the profile view model under a private format.
 * Drag-over shows a move effect and an insertion indicator only for that format. Drop asks the
 * project explorer view model to place the dragged profile before or after the target row.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Shared.UI.Controls;

namespace TEMImage.Features.Projects.Presentation.Views;

public partial class ProjectExplorerProfilesTab : UserControl
{
    /// <summary>
    /// Drag-over and drop accept only data stored under this key, so other drags get no effect.
    /// </summary>
    private const string ProfileDragFormat = "application/temimage-profile";

    public ProjectExplorerProfilesTab()
    {
        InitializeComponent();
    }

    private void ProfileList_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // The press usually lands on a child of the row, so the nearest ListBoxItem ancestor is
        // looked up; the fallback covers a press whose source is the item itself.
        var item = (e.Source as Control)?.FindAncestorOfType<ListBoxItem>() ??
                   e.Source as ListBoxItem;
        if (item is null)
        {
            return;
        }

        var listBox = item.FindAncestorOfType<ListBox>() ?? sender as ListBox;
        if (listBox is null)
        {
            return;
        }

        listBox.SelectedItem = item.DataContext;
    }

    private async void ProfileItem_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (sender is not Control control)
        {
            return;
        }

        // Falls back to the enclosing row's DataContext when the pressed control has none of its
        // own.
        var dataContext = control.DataContext ?? control.FindAncestorOfType<ListBoxItem>()?.DataContext;
        if (dataContext is not ProfileNodeViewModel profile)
        {
            return;
        }

        var data = new DataObject();
        data.Set(ProfileDragFormat, profile);
        // Passing true lets the row be found even when the sender is the ListBoxItem itself.
        await DragReorderFeedback.RunAsync(control.FindAncestorOfType<ListBoxItem>(true), e, data);
    }

    private void ProfileList_OnDragOver(object? sender, DragEventArgs e)
    {
        var hasPayload = e.Data.Contains(ProfileDragFormat);
        e.DragEffects = hasPayload ? DragDropEffects.Move : DragDropEffects.None;
        if (hasPayload)
        {
            DragReorderFeedback.UpdateOver<ListBoxItem>(e);
        }
        else
        {
            // Removes any indicator left over when the payload is not a profile.
            ReorderDropIndicator.Clear();
        }

        e.Handled = true;
    }

    private void ProfileList_OnDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not ProjectExplorerViewModel viewModel ||
            !e.Data.Contains(ProfileDragFormat))
        {
            return;
        }

        var profile = e.Data.Get(ProfileDragFormat) as ProfileNodeViewModel;
        // insertAfter reports which side of the target row the drop fell on and is passed
        // unchanged to ReorderProfiles.
        var target = DragReorderFeedback.ResolveDrop<ListBoxItem>(e, out var insertAfter)
            ?.DataContext as ProfileNodeViewModel;
        // A drop outside any row, or onto a row that is not a profile, changes nothing and leaves
        // the event unhandled.
        if (profile is null || target is null)
        {
            return;
        }

        viewModel.ReorderProfiles(profile, target, insertAfter);
        e.Handled = true;
    }
}
