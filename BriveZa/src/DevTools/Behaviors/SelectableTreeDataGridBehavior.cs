/*
 * Attaches to a TreeDataGrid and forwards keyboard shortcuts and pointer input to an
 * ISelectableTreeDataGridHost, which performs the actual selecting, copying and context-cell
 * tracking. A pointer press records the cell under the pointer as the host's context cell, or
 * clears it when no cell is found. A left-button release selects a cell, a column or nothing,
 * depending on the host's current selection mode. Every handler returns early while Host is null,
 * so nothing happens until a host is bound.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using BriveZa.DevTools.Selection;

namespace BriveZa.DevTools.Behaviors;

public class SelectableTreeDataGridBehavior : Behavior<TreeDataGrid>
{
    /// <summary>
    /// Registered as a styled property so the host can be supplied by binding from XAML.
    /// </summary>
    public static readonly StyledProperty<ISelectableTreeDataGridHost?> HostProperty =
        AvaloniaProperty.Register<SelectableTreeDataGridBehavior, ISelectableTreeDataGridHost?>(nameof(Host));

    public ISelectableTreeDataGridHost? Host
    {
        get => GetValue(HostProperty);
        set => SetValue(HostProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();

        if (AssociatedObject is null)
        {
            return;
        }

        AssociatedObject.KeyDown += OnKeyDown;
        // Passing true lets these tunnelling handlers run even when the grid or its content has
        // already marked the pointer event handled.
        AssociatedObject.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, true);
        AssociatedObject.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel, true);
    }

    protected override void OnDetaching()
    {
        if (AssociatedObject is not null)
        {
            AssociatedObject.KeyDown -= OnKeyDown;
            AssociatedObject.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
            AssociatedObject.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        }

        base.OnDetaching();
    }

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Ctrl or Meta chords are considered; any other key press is left to the grid.
        if (Host is null || !HasCommandModifier(e.KeyModifiers))
        {
            return;
        }

        if (e.Key == Key.A)
        {
            Host.SelectAll();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.C)
        {
            await Host.CopySelectionToClipboard();
            e.Handled = true;
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Capture cell identity on press so context menu open can operate on the right cell.
        CaptureContextCell(e);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        HandlePointerSelectionMode(e);
    }

    private void HandlePointerSelectionMode(PointerReleasedEventArgs e)
    {
        if (AssociatedObject is null || Host is null)
        {
            return;
        }

        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        if (e.Source is not Visual sourceVisual)
        {
            return;
        }

        // Row mode is left entirely to the grid's own selection, so the event is not marked
        // handled.
        if (Host.SelectedSelectionMode == DevToolsGridSelectionMode.Row)
        {
            return;
        }

        if (Host.SelectedSelectionMode == DevToolsGridSelectionMode.Cell)
        {
            if (TryGetCellFromVisual(sourceVisual, out TreeDataGridCell? cell))
            {
                e.Handled = true;
                Host.SelectCell(cell!.ColumnIndex, cell.RowIndex);
            }

            return;
        }

        // Any mode other than Row, Cell or Column stops here without selecting anything.
        if (Host.SelectedSelectionMode != DevToolsGridSelectionMode.Column)
        {
            return;
        }

        // In column mode, clicking any cell selects that cell's whole column; when the source is
        // not inside a cell, a column header ancestor is tried instead.
        if (TryGetCellFromVisual(sourceVisual, out TreeDataGridCell? selectedCell))
        {
            e.Handled = true;
            Host.SelectColumn(selectedCell!.ColumnIndex);
            return;
        }

        TreeDataGridColumnHeader? header = sourceVisual
            .GetSelfAndVisualAncestors()
            .OfType<TreeDataGridColumnHeader>()
            .FirstOrDefault();

        if (header is not null)
        {
            e.Handled = true;
            Host.SelectColumn(header.ColumnIndex);
        }
    }

    /// <summary>
    /// First looks for a TreeDataGridCell among the source and its visual ancestors. If none is
    /// found, it asks the grid's TryGetCell about each Control ancestor, nearest first, and the
    /// first match wins.
    /// </summary>
    private bool TryGetCellFromVisual(Visual visualSource, out TreeDataGridCell? cell)
    {
        TreeDataGridCell? tunnelledCell = visualSource
            .GetSelfAndVisualAncestors()
            .OfType<TreeDataGridCell>()
            .FirstOrDefault();

        if (tunnelledCell is not null)
        {
            cell = tunnelledCell;
            return true;
        }

        if (AssociatedObject is null)
        {
            cell = null;
            return false;
        }

        foreach (var element in visualSource.GetSelfAndVisualAncestors().OfType<Control>())
        {
            if (AssociatedObject.TryGetCell(element, out var foundCell))
            {
                cell = foundCell;
                return true;
            }
        }

        cell = null;
        return false;
    }

    /// <summary>
    /// The context cell is cleared on a miss, such as a press on a header or empty space, so an
    /// earlier cell is not reused.
    /// </summary>
    private void CaptureContextCell(PointerEventArgs e)
    {
        if (Host is null)
        {
            return;
        }

        if (TryGetCellIndexFromEventSource(e, out var columnIndex, out var rowIndex))
        {
            Host.SetContextCell(columnIndex, rowIndex);
            return;
        }

        Host.ClearContextCell();
    }

    private bool TryGetCellIndexFromEventSource(PointerEventArgs e, out int columnIndex, out int rowIndex)
    {
        // Both indexes stay at -1 whenever the method returns false.
        columnIndex = -1;
        rowIndex = -1;

        if (e.Source is not Visual visualSource)
        {
            return false;
        }

        if (!TryGetCellFromVisual(visualSource, out var cell))
        {
            return false;
        }

        columnIndex = cell!.ColumnIndex;
        rowIndex = cell.RowIndex;

        return true;
    }

    /// <summary>
    /// Extra modifiers are not excluded, so Ctrl+Shift+A still counts as a command chord and
    /// triggers select-all.
    /// </summary>
    private static bool HasCommandModifier(KeyModifiers modifiers)
    {
        return modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta);
    }
}
