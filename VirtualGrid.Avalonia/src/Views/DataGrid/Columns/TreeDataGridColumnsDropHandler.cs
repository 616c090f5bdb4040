/*
 * Handles drops onto TreeDataGrid columns by passing them to an IDragDropTarget context, scoped by
 * DropGroup. Validate uses the target's CanDrop. Execute does not measure the pointer. Instead it
 * reads the column headers supplied by ApplyColumnHeaderDragStyleClassBehavior and finds the one
 * carrying a dragOver style class. It returns false without dropping when the sender is not a
 * TreeDataGrid or no header is marked.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Xaml.Interactions.DragAndDrop;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

namespace VirtualGrid.Avalonia.Views.DataGrid.Columns;

public class TreeDataGridColumnsDropHandler : DropHandlerBase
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
            if (sender is TreeDataGrid treeDataGrid)
            {
                var index = FindDragOverIndex(treeDataGrid);
                if (index >= 0)
                {
                    return dropTarget.DoDrop(DropGroup, sourceContext, index);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Headers are scanned in order, and the first marked one decides the result. "dragOver-left"
    /// inserts at that header's ColumnIndex, while "dragOver-right" inserts after it. For example,
    /// a header at column 2 marked right yields 3. The method returns -1 when headers are null or
    /// none is marked.
    /// </summary>
    private int FindDragOverIndex(TreeDataGrid treeDataGrid)
    {
        var headers = ApplyColumnHeaderDragStyleClassBehavior.GetColumnHeaders(treeDataGrid);
        if(headers is not null)
            for (int i = 0; i < headers.Length; i++)
            {
                if (headers[i].Classes.Contains("dragOver-left"))
                {
                    return headers[i].ColumnIndex;
                }

                if (headers[i].Classes.Contains("dragOver-right"))
                {
                    return headers[i].ColumnIndex + 1;
                }
            }

        return -1;
    }
}
