/*
 * Copies the bindable GroupCount value onto each row that the attached TreeDataGrid prepares, but
 * only when the row is a CustomTreeDataGridRow; other row types are left alone. The RowPrepared
 * handler is added when the behavior enters the visual tree and removed when it leaves, so those
 * two steps must stay paired.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Xaml.Interactivity;
using VirtualGrid.Avalonia.Views.DataGrid.Cells;

namespace VirtualGrid.Avalonia.Behaviors;

/// <summary>
/// Передает количество уровней группировки в подготавливаемые строки таблицы.
/// </summary>
public class SetRowIndentBehavior : StyledElementBehavior<TreeDataGrid>
{
    public static readonly DirectProperty<SetRowIndentBehavior, int> GroupCountProperty
        = AvaloniaProperty.RegisterDirect<SetRowIndentBehavior, int>(nameof(GroupCount),
            o => o.GroupCount,
            (o, v) => o.GroupCount = v);

    private int _groupCount;

    public int GroupCount
    {
        get => _groupCount;
        // SetAndRaise raises a change notification only when the value actually differs. Rows that
        // are already prepared keep the old count until the grid prepares them again.
        set => SetAndRaise(GroupCountProperty, ref _groupCount, value);
    }

    /// <inheritdoc/>
    protected override void OnAttachedToVisualTree()
    {
        base.OnAttachedToVisualTree();
        var grid = AssociatedObject;
        if (grid == null)
            return;

        grid.RowPrepared += AssociatedObjectOnRowPrepared;
    }

    /// <inheritdoc/>
    protected override void OnDetachedFromVisualTree()
    {
        base.OnDetachedFromVisualTree();
        var grid = AssociatedObject;
        if (grid == null)
            return;
        grid.RowPrepared -= AssociatedObjectOnRowPrepared;
    }

    private void AssociatedObjectOnRowPrepared(object? sender, TreeDataGridRowEventArgs e)
    {
        if (e.Row is CustomTreeDataGridRow row)
        {
            row.GroupCount = GroupCount;
        }
    }
}
