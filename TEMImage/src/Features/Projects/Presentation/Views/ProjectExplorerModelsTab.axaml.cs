using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Shared.UI.Controls;

namespace TEMImage.Features.Projects.Presentation.Views;

public partial class ProjectExplorerModelsTab : UserControl
{
    /// <summary>
    /// Custom drag format for reordering model nodes inside the Models tab's
    /// ModelNodeList.
    /// </summary>
    private const string ModelNodeDragFormat = "application/temimage-modelnode";

    public ProjectExplorerModelsTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Selects the pressed model node, forwards the click to it and, unless
    /// the node handled the press, starts a drag to reorder it.
    /// </summary>
    /// <param name="sender">The pressed control.</param>
    /// <param name="e">The pointer event arguments.</param>
    private async void ModelNode_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed == false)
        {
            return;
        }

        if (sender is not Control control)
        {
            return;
        }

        // The handler is attached to the row Border, so its DataContext is normally the node; the
        // ancestor Border is a fallback when the sender carries none.
        var pressed = control.DataContext ?? control.FindAncestorOfType<Border>()?.DataContext;

        if (pressed is not ModelNodeViewModel modelNode)
        {
            return;
        }

        // Only the Models list is selected here; the name check keeps a press from changing
        // selection in another ListBox the control might sit inside.
        if (control.FindAncestorOfType<ListBox>() is { Name: nameof(ModelNodeList) } listBox)
        {
            listBox.SelectedItem = modelNode;
        }

        // The node sees the press first; if it marks the event handled, no drag is started, so
        // clicks the node consumes never turn into a reorder.
        modelNode.ModelClicked(e);

        if (e.Handled)
        {
            return;
        }
        var data = new DataObject();
        data.Set(ModelNodeDragFormat, modelNode);
        // The ListBoxItem, possibly the control itself, hosts the drag feedback.
        ListBoxItem? dragHost = control.FindAncestorOfType<ListBoxItem>(true);
        await DragReorderFeedback.RunAsync(dragHost, e, data);
    }

    /// <summary>
    /// Shows a move cursor when the dragged payload is a model node.
    /// </summary>
    /// <param name="sender">The ModelNodeList that is the drag target.</param>
    /// <param name="e">The drag event arguments.</param>
    private void ModelNodeTree_OnDragOver(object? sender, DragEventArgs e)
    {
        bool isModelNodeDrag = e.Data.Contains(ModelNodeDragFormat);
        // Payloads without the model-node format get no drop effect and any leftover drop
        // indicator is cleared.
        e.DragEffects = isModelNodeDrag ? DragDropEffects.Move : DragDropEffects.None;
        if (isModelNodeDrag)
        {
            DragReorderFeedback.UpdateOver<ListBoxItem>(e);
        }
        else
        {
            ReorderDropIndicator.Clear();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Reorders the project's model nodes inside the Models tab's
    /// ModelNodeList.
    /// </summary>
    /// <param name="sender">The ModelNodeList that received the drop.</param>
    /// <param name="e">The drop event arguments.</param>
    private void ModelNodeTree_OnDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not ProjectExplorerViewModel owner)
        {
            return;
        }

        if (!e.Data.Contains(ModelNodeDragFormat) || sender is not Control)
        {
            return;
        }

        var draggedModelNode = e.Data.Get(ModelNodeDragFormat) as ModelNodeViewModel;

        // The drop target row and whether the drop lands above it come from the same feedback
        // helper that drew the indicator, so the reorder matches what the user saw.
        ModelNodeViewModel? targetModelNode =
            DragReorderFeedback.ResolveDrop<ListBoxItem>(e, out bool dropAbove)
            ?.DataContext as ModelNodeViewModel;

        // Drops outside any model row, or with a payload that is not a model node, leave the order
        // unchanged and the event unhandled.
        if (draggedModelNode == null || targetModelNode == null)
        {
            return;
        }

        owner.ReorderModelNodes(draggedModelNode, targetModelNode, dropAbove);
        e.Handled = true;
    }
}
