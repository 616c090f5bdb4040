/*
 * Handles drops onto an items control by passing them to a target context that implements
 * IDragDropTarget, scoped by DropGroup. Validate accepts only a non-null source that the target's
 * CanDrop approves. Execute repeats those checks and then calls DoDrop with an insertion index.
 * When the sender is an ItemsControl, the index comes from where the pointer sits relative to the
 * item containers along the configured Orientation; any other sender gets -1.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Xaml.Interactions.DragAndDrop;
using VirtualGrid.Avalonia.ViewModels.DataGrid;

namespace VirtualGrid.Avalonia.Views.DataGrid.Columns;

public class ItemsControlDropHandler : DropHandlerBase
{
    public string? DropGroup { get; set; }
    public Orientation Orientation { get; set; } = Orientation.Vertical;

    public override bool Validate(object? sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
        return targetContext is IDragDropTarget dropTarget
               && sourceContext is not null
               && dropTarget.CanDrop(DropGroup, sourceContext);
    }

    public override bool Execute(object? sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
        if (targetContext is IDragDropTarget dropTarget && sourceContext is not null)
        {
            if (sender is ItemsControl itemsControl)
            {
                var isHorizontal = Orientation == Orientation.Horizontal;
                var index = CalculateIndex(e, itemsControl, isHorizontal);

                return dropTarget.DoDrop(DropGroup, sourceContext, index);
            }
            else
                return dropTarget.DoDrop(DropGroup, sourceContext, -1);
        }

        return false;
    }

    private static int CalculateIndex(DragEventArgs e, ItemsControl itemsControl, bool isHorizontal)
    {
        var pos = e.GetPosition(itemsControl);

        var index = 0;
        // Only a ListBox contributes a scroll offset, which is subtracted from each container's
        // center before the comparison; other controls use a zero offset.
        var scrollOffset = Vector.Zero;
        if (itemsControl is ListBox listBox)
        {
            var scroll = listBox.Scroll;
            if (scroll is not null)
            {
                scrollOffset = scroll.Offset;
            }
        }

        // The result is the first index whose container center lies beyond the pointer, or
        // Items.Count when none does, which places the drop at the end. For example, with vertical
        // centers at 10, 30 and 50 and the pointer at 35, the loop breaks at index 2. Items whose
        // containers are null are skipped in both orientations.
        for (index = 0; index < itemsControl.Items.Count; index++)
        {
            var c = itemsControl.ContainerFromIndex(index);
            if (isHorizontal)
            {
                if (c is null) continue;
                if (pos.X < c.Bounds.Center.X - scrollOffset.X) break;
            }
            else
            {
                if (c is not null)
                {
                    if (pos.Y < c.Bounds.Center.Y - scrollOffset.Y) break;
                }
            }
        }

        return index;
    }
}
