/*
 * Shows grouping drop feedback on the grid view model while a drag from the shared drag service
 * passes over the attached control. While the control is in the visual tree, the behavior listens
 * to the service's move and end events. On each move it checks that a drag is active, that its
 * format matches, and that the pointer lies inside the control, then asks the view model to update
 * or clear the feedback. Ending a drag clears the feedback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Xaml.Interactions.DragAndDrop;
using Avalonia.Xaml.Interactivity;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

public class GroupSelectorDragFeedbackBehavior : StyledElementBehavior<Control>
{
    /// <summary>
    /// The data-format id of the drag source this target expects to accept.
    /// Drags carrying a different format are ignored.
    /// </summary>
    public static readonly StyledProperty<string> AcceptDataFormatProperty =
        AvaloniaProperty.Register<GroupSelectorDragFeedbackBehavior, string>(nameof(AcceptDataFormat), defaultValue: "Context");

    public string AcceptDataFormat
    {
        get => GetValue(AcceptDataFormatProperty);
        set => SetValue(AcceptDataFormatProperty, value);
    }

    protected override void OnAttachedToVisualTree()
    {
        base.OnAttachedToVisualTree();
        // The service is a shared singleton, so these handlers are removed on detach; otherwise
        // the service would keep calling this behavior after its control leaves the tree.
        ManagedDragDropService.Instance.DragMoved += OnDragMoved;
        ManagedDragDropService.Instance.DragEnded += OnDragEnded;
    }

    protected override void OnDetachedFromVisualTree()
    {
        base.OnDetachedFromVisualTree();
        ManagedDragDropService.Instance.DragMoved -= OnDragMoved;
        ManagedDragDropService.Instance.DragEnded -= OnDragEnded;
    }

    private void OnDragMoved()
    {
        var target = AssociatedObject;
        if (!IsEnabled || target is null)
            return;

        if (target.DataContext is not DataGridViewModel viewModel)
            return;

        var dragService = ManagedDragDropService.Instance;
        if (!dragService.IsDragging ||
            !string.Equals(dragService.DataFormat, AcceptDataFormat, System.StringComparison.Ordinal))
        {
            viewModel.ClearGroupingDragFeedback();
            return;
        }

        if (!IsPointerOverTarget(target, dragService))
        {
            viewModel.ClearGroupingDragFeedback();
            return;
        }

        // A payload that isn't a ColumnHeaderViewModel is passed on as null.
        viewModel.UpdateGroupingDragFeedback(dragService.Payload as ColumnHeaderViewModel);
    }

    private void OnDragEnded()
    {
        if (AssociatedObject?.DataContext is DataGridViewModel viewModel)
            viewModel.ClearGroupingDragFeedback();
    }

    private static bool IsPointerOverTarget(Control target, ManagedDragDropService dragService)
    {
        if (!target.IsEffectivelyVisible)
            return false;

        if (dragService.OriginTopLevel is null)
            return false;

        // This converts the pointer from the origin top-level's client coordinates into the
        // target's own coordinates, and gives null when the two share no visual root.
        var point = dragService.OriginTopLevel.TranslatePoint(dragService.CurrentClientPosition, target);
        if (point is null)
            return false;

        // The rect is built from the size alone, so it starts at the origin in the same local
        // space as the point; a 200x40 target covers points from 0 to 200 across and 0 to 40 down.
        var bounds = new Rect(target.Bounds.Size);
        return bounds.Contains(point.Value);
    }
}
