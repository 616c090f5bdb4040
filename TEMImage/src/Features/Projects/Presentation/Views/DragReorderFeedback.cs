using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using TEMImage.Shared.UI.Controls;

namespace TEMImage.Features.Projects.Presentation.Views;

/// <summary>
/// Reordering list rows by drag and drop: the dragged row is dimmed while it travels, the
/// insertion line follows the pointer, and a drop lands above the row under the pointer when the
/// pointer is on the row's upper half, else below it.
/// </summary>
internal static class DragReorderFeedback
{
    private const double DraggedRowOpacity = 0.5;

    public static async Task RunAsync(Control? row, PointerEventArgs e, IDataObject data)
    {
        double opacity = row?.Opacity ?? 1;
        if (row is not null)
            row.Opacity = DraggedRowOpacity;
        try
        {
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
        }
        finally
        {
            if (row is not null)
                row.Opacity = opacity;
            ReorderDropIndicator.Clear();
        }
    }

    public static void UpdateOver<T>(DragEventArgs e) where T : Control
    {
        if (ResolveDrop<T>(e, out bool insertAbove) is { } target)
            ReorderDropIndicator.Show(target, insertAbove);
        else
            ReorderDropIndicator.Clear();
    }

    /// <summary>The row under the pointer, or null outside every row.</summary>
    public static T? ResolveDrop<T>(DragEventArgs e, out bool insertAbove) where T : Control
    {
        var target = (e.Source as Control)?.FindAncestorOfType<T>(includeSelf: true);
        insertAbove = target is not null && e.GetPosition(target).Y < target.Bounds.Height / 2;
        return target;
    }
}
