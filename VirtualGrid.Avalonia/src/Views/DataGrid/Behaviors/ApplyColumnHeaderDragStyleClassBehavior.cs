/*
 * Marks where a dragged TreeDataGrid column header would be dropped by putting a dragOver-left or
 * dragOver-right style class on one header. While in the visual tree it listens to the shared
 * ManagedDragDropService. Each move is filtered by the enabled flag, visibility, an active drag
 * and a matching data format. The screen position is then mapped into the header presenter,
 * hit-tested, and compared with the header whose Header or DataContext is the drag payload. At
 * most one header carries a class at a time; it is tracked in a field and cleared before each new
 * mark and when the drag ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactions.DragAndDrop;
using Avalonia.Xaml.Interactivity;

namespace VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

public class ApplyColumnHeaderDragStyleClassBehavior : StyledElementBehavior<TreeDataGrid>
{
    /// <summary>
    /// Off by default; while false, moves return early and leave any existing mark until the drag
    /// ends.
    /// </summary>
    public static readonly StyledProperty<bool> AllowDragColumnsProperty
        = AvaloniaProperty.Register<ApplyColumnHeaderDragStyleClassBehavior, bool>(
            nameof(AllowDragColumns), false);

    /// <summary>
    /// Compared ordinally with the service's DataFormat, so only drags whose format matches
    /// exactly, case included, get a marker.
    /// </summary>
    public static readonly StyledProperty<string> AcceptDataFormatProperty
        = AvaloniaProperty.Register<ApplyColumnHeaderDragStyleClassBehavior, string>(
            nameof(AcceptDataFormat), "Context");

    public string AcceptDataFormat
    {
        get => GetValue(AcceptDataFormatProperty);
        set => SetValue(AcceptDataFormatProperty, value);
    }

    public bool AllowDragColumns
    {
        get => GetValue(AllowDragColumnsProperty);
        set => SetValue(AllowDragColumnsProperty, value);
    }

    /// <summary>
    /// The header that currently holds a drop-marker class, kept so it can be reset; null when
    /// nothing is marked.
    /// </summary>
    private TreeDataGridColumnHeader? _currentlyMarked;

    protected override void OnAttachedToVisualTree()
    {
        // Paired with the removals on detach, so the shared service instance holds no handlers for
        // a behavior that has left the tree.
        ManagedDragDropService.Instance.DragMoved += OnInternalDragMoved;
        ManagedDragDropService.Instance.DragEnded += OnInternalDragEnded;
    }

    protected override void OnDetachedFromVisualTree()
    {
        ManagedDragDropService.Instance.DragMoved -= OnInternalDragMoved;
        ManagedDragDropService.Instance.DragEnded -= OnInternalDragEnded;
    }

    /// <summary>
    /// Maps the payload back to its header, first by reference to the Header object, then by
    /// DataContext; null when neither matches.
    /// </summary>
    private static TreeDataGridColumnHeader? FindDraggingHeader(TreeDataGridColumnHeader[] headers, object context)
    {
        if (context == null)
        {
            return null;
        }

        var byHeaderValue = headers.FirstOrDefault(h => ReferenceEquals(h.Header, context));
        if (byHeaderValue != null)
        {
            return byHeaderValue;
        }

        return headers.FirstOrDefault(h => ReferenceEquals(h.DataContext, context));
    }

    private void OnInternalDragMoved()
    {
        TreeDataGrid? treeDataGrid = AssociatedObject;

        if (!AllowDragColumns || treeDataGrid == null || treeDataGrid.ColumnHeadersPresenter == null)
        {
            return;
        }

        // A hidden grid or header row loses its marker instead of showing a new one.
        if (!treeDataGrid.IsEffectivelyVisible || !treeDataGrid.ColumnHeadersPresenter.IsEffectivelyVisible)
        {
            ClearCurrentDragOverClass();
            return;
        }

        ManagedDragDropService service = ManagedDragDropService.Instance;

        if (!service.IsDragging)
        {
            return;
        }

        if (!string.Equals(service.DataFormat, AcceptDataFormat, StringComparison.Ordinal))
        {
            return;
        }

        // Converts screen coordinates into grid client space so InvalidateInternal can translate
        // further into the presenter and the hit header.
        Point clientPoint = treeDataGrid
            .PointToClient(service.ScreenPosition);

        InvalidateInternal(clientPoint, service.Payload);
    }

    private void OnInternalDragEnded()
    {
        ClearCurrentDragOverClass();
    }

    private void InvalidateInternal(Point positionInGrid, object? context)
    {
        TreeDataGrid? treeDataGrid = AssociatedObject;

        if (treeDataGrid == null || treeDataGrid.ColumnHeadersPresenter == null)
        {
            return;
        }

        Point? pointToColumnHeadersPresenter = treeDataGrid
            .TranslatePoint(positionInGrid, treeDataGrid.ColumnHeadersPresenter);

        // If the translation fails, the point falls back to (0,0).
        Point point = pointToColumnHeadersPresenter.GetValueOrDefault();
        TreeDataGridColumnHeader? hit = HitTest(treeDataGrid, point);

        if (hit == null)
        {
            ClearCurrentDragOverClass();
            return;
        }

        // Pointer X relative to the hit header, used to pick which half of it the pointer is over.
        Point pointToColumn = treeDataGrid
            .TranslatePoint(positionInGrid, hit)
            .GetValueOrDefault();

        if (context != null)
        {
            // Hovering over the dragged header itself gives no marker.
            if (context == hit.Header || context == hit.DataContext)
            {
                ClearCurrentDragOverClass();
                return;
            }
        }

        TreeDataGridColumnHeader[] columnHeaders = GetColumnHeaders(treeDataGrid);

        if (columnHeaders == null || columnHeaders.Length == 0)
        {
            ClearCurrentDragOverClass();
            return;
        }

        TreeDataGridColumnHeader? dragging = FindDraggingHeader(columnHeaders, context!);
        // IndexOf yields -1 when no header matches the payload.
        int indexDragged = Array.IndexOf(columnHeaders, dragging);
        int indexOver = Array.IndexOf(columnHeaders, hit);

        UpdateDragOverClass(hit, columnHeaders, indexDragged, indexOver, pointToColumn.X);
    }

    /// <summary>
    /// Returns the visible headers sorted by left edge, so indices follow on-screen order; returns
    /// null when there is no presenter.
    /// </summary>
    public static TreeDataGridColumnHeader[] GetColumnHeaders(TreeDataGrid treeDataGrid)
    {
        TreeDataGridColumnHeadersPresenter? treeDataGridHeader = treeDataGrid.ColumnHeadersPresenter;

        if (treeDataGridHeader == null)
        {
            return null!;
        }

        IEnumerable<Visual> columns = treeDataGridHeader.GetVisualChildren().Where(x => x.IsVisible);
        IEnumerable<TreeDataGridColumnHeader> headers = columns.OfType<TreeDataGridColumnHeader>();

        IOrderedEnumerable<TreeDataGridColumnHeader> ordered = headers.OrderBy(x => x.Bounds.X);

        return ordered.ToArray();
    }

    private void UpdateDragOverClass(
        TreeDataGridColumnHeader hit,
        TreeDataGridColumnHeader[] columnHeaders,
        int indexDragged,
        int indexOver,
        double positionX)
    {
        // Clearing first keeps only one header marked.
        ClearCurrentDragOverClass();

        bool isOverFirstHalf = IsOverFirstHalf(hit, positionX);
        int mask = indexOver;

        bool shouldStyle = false;

        // First half marks the hit header's left edge; second half marks the next header's left
        // edge; on the last header's second half shouldStyle stays false, so the last header gets
        // dragOver-right.
        if (isOverFirstHalf)
        {
            shouldStyle = true;
        }
        else if (indexOver != columnHeaders.Length - 1)
        {
            mask = indexOver + 1;
            shouldStyle = true;
        }

        // Example with dragged index 2: the second half of index 1 gives mask 2 and the first half
        // of index 3 gives mask 3 (indexDragged+1), so nothing is marked. With 5 headers, the
        // second half of index 3 gives mask 4 and dragOver-left on header 4. The last-header
        // right-edge case skips this check.
        if (!shouldStyle || mask != indexDragged && mask != indexDragged + 1)
        {
            TreeDataGridColumnHeader? marked = MarkColumnAsDragged(columnHeaders[mask], shouldStyle);

            _currentlyMarked = marked;
        }
    }

    /// <summary>
    /// positionX is in the header's own coordinates, so it is compared with half its width.
    /// </summary>
    private bool IsOverFirstHalf(TreeDataGridColumnHeader hit, double positionX)
    {
        return positionX < (hit.Bounds.Width / 2);
    }

    private static TreeDataGridColumnHeader MarkColumnAsDragged(
        TreeDataGridColumnHeader column,
        bool leftSide = false)
    {
        // leftSide true sets dragOver-left, false sets dragOver-right.
        column?.Classes.Set(leftSide ? "dragOver-left" : "dragOver-right", true);

        return column!;
    }

    private void ClearCurrentDragOverClass()
    {
        if (_currentlyMarked != null)
        {
            _currentlyMarked.Classes.Set("dragOver-left", false);
            _currentlyMarked.Classes.Set("dragOver-right", false);

            _currentlyMarked = null;
        }
    }

    /// <summary>
    /// position must be in presenter coordinates; the enclosing header is found among the ancestors
    /// of the visual that was hit.
    /// </summary>
    public static TreeDataGridColumnHeader? HitTest(TreeDataGrid dataGrid, Point position)
    {
        TreeDataGridColumnHeadersPresenter? presenter = dataGrid.ColumnHeadersPresenter;

        Visual? visual = presenter?.InputHitTest(position) as Visual;

        if (visual == null)
        {
            return null;
        }

        return visual.GetVisualAncestors()
            .OfType<TreeDataGridColumnHeader>()
            .FirstOrDefault();
    }
}
