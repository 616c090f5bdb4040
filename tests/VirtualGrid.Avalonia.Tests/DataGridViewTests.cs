/*
 * Shows a DataGridViewModel over the four Trades in an 800 by 400 headless window and checks what
 * its main grid shows after header clicks, collapsing and expanding groups, a column menu command
 * and a row click. Rows turns the realized rows of the grid named MainTdg into a string such as
 * "[A] 1 3 [B] 2 4", and the tests compare against that string. Each step is followed by WaitFor
 * rather than a single assertion. WaitFor keeps running dispatcher jobs and render ticks until the
 * condition holds or 30 seconds pass. Clicks go through the window's mouse input at a control's
 * centre, so hit testing decides which element receives them.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using VirtualGrid.Avalonia.TreeDataGridSupport.Cells;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.Views.DataGrid;
using VirtualGrid.Avalonia.Views.DataGrid.Cells;
using VirtualGrid.Avalonia.Views.DataGrid.Columns;

namespace VirtualGrid.Avalonia.Tests;

/// <summary>
/// A DataGridViewModel shown by DataGridView in a window, driven through the window's input.
/// </summary>
public class DataGridViewTests
{
    [AvaloniaFact]
    public void Rows_appear_and_a_header_click_sorts_them()
    {
        var (window, view) = Show(Trades.Create());
        // Show has already waited for rows, so before any sort the order can be checked once.
        Assert.Equal("1 2 3 4", Rows(view));

        // Quantities are 5, 1, 3 and 7 for ids 1 to 4. The first click sorts them ascending (1, 3,
        // 5, 7 gives 2 3 1 4), and the second click reverses that to 4 1 3 2.
        Click(window, Header(view, "Qty"));
        WaitFor(() => Rows(view) == "2 3 1 4", () => Rows(view));

        Click(window, Header(view, "Qty"));
        WaitFor(() => Rows(view) == "4 1 3 2", () => Rows(view));
    }

    [AvaloniaFact]
    public void A_collapsed_group_expands_from_its_pinned_expander()
    {
        // Grouping by Venue puts trades 1 and 3 under A and trades 2 and 4 under B.
        var viewModel = Trades.Create((vm, columns) => vm.WithGroups(columns[0]));
        var (window, view) = Show(viewModel);
        WaitFor(() => Rows(view) == "[A] 1 3 [B] 2 4", () => Rows(view));

        // After SetLevel(0), only the two group rows are expected.
        viewModel.GroupStates.SetLevel(0);
        WaitFor(() => Rows(view) == "[A] [B]", () => Rows(view));

        // The expander is taken from the grid named PinnedTdg, not the main grid. It is the one on
        // a cell that shows an expander and whose data context prints as B, so only B's trades, 2
        // and 4, should come back.
        var pinned = view.FindControl<TreeDataGrid>("PinnedTdg")!;
        var expander = pinned.GetVisualDescendants().OfType<CustomExpanderCellHost>()
            .First(cell => cell.ShowExpander && cell.ViewDataContext?.ToString() == "B");
        Click(window, expander.GetVisualDescendants().OfType<Button>().First(b => b.Name == "PART_Expander"));
        WaitFor(() => Rows(view) == "[A] [B] 2 4", () => Rows(view));
    }

    [AvaloniaFact]
    public void A_column_is_hidden_from_its_settings_menu()
    {
        var viewModel = Trades.Create();
        var (window, view) = Show(viewModel);

        var header = Header(view, "Venue");
        // The gear is the Panel that holds the icon named SettingsIcon. A left-button pointer
        // release is raised on it directly, and RunJobs lets the menu open before IsOpen is read.
        var gear = header.GetVisualDescendants().OfType<PathIcon>().First(icon => icon.Name == "SettingsIcon").GetVisualParent<Panel>()!;
        gear.RaiseEvent(new PointerReleasedEventArgs(gear, new Pointer(0, PointerType.Mouse, true), window, default, 0,
            new PointerPointProperties(), KeyModifiers.None, MouseButton.Left) { RoutedEvent = InputElement.PointerReleasedEvent });
        Dispatcher.UIThread.RunJobs();

        var menu = header.ContextMenu!;
        Assert.True(menu.IsOpen);
        var hide = menu.GetLogicalDescendants().OfType<MenuItem>().First(item => (string?)item.Header == "Hide Column");
        // The Hide Column command runs with its own parameter. Afterwards Qty is the only header
        // left, both on screen and in VisibleColumns.
        hide.Command!.Execute(hide.CommandParameter);
        WaitFor(() => ColumnHeaders(view) == "Qty", () => ColumnHeaders(view));
        Assert.Equal(["Qty"], viewModel.VisibleColumns.Select(c => c.Name));
    }

    [AvaloniaFact]
    public void A_row_click_selects_that_row()
    {
        var viewModel = Trades.Create();
        var (window, view) = Show(viewModel);

        // Picks the realized row whose model is the data row for trade 3, so group and placeholder
        // rows are skipped.
        var row = view.FindControl<TreeDataGrid>("MainTdg")!.RowsPresenter!.GetRealizedElements().OfType<TreeDataGridRow>()
            .First(r => r.Model is TradeRow { IsDataRow: true, Row.Id: 3 });
        Click(window, row);
        WaitFor(() => viewModel.SelectedRows.Count == 1, () => $"{viewModel.SelectedRows.Count} selected");
        Assert.Equal(3, viewModel.SelectedRows.Single().Row!.Id);
    }

    [AvaloniaFact]
    public void A_plain_cell_made_for_a_group_row_is_reused_for_group_rows_only()
    {
        var (_, view) = Show(Trades.Create((vm, columns) => vm.WithGroups(columns[0])));
        var grid = view.FindControl<TreeDataGrid>("MainTdg")!;
        WaitFor(() => Rows(view) == "[A] 1 3 [B] 2 4", () => Rows(view));
        // Any realized group row will do; the grouping only makes sure one exists.
        var groupRow = grid.RowsPresenter!.GetRealizedElements().OfType<TreeDataGridRow>()
            .Select(r => r.Model).OfType<TradeRow>().First(r => r.IsGroup);
        var factory = grid.ElementFactory!;
        var parent = new Panel();

        // A cell built for a group row is recycled. A request for a cell with no row model must
        // then get a new element, while a request naming the group row again gets the recycled one
        // back.
        var groupCell = factory.GetOrCreateElement(new PlainCell(groupRow), parent);
        factory.RecycleElement(groupCell);

        Assert.NotSame(groupCell, factory.GetOrCreateElement(new PlainCell(null), parent));
        Assert.Same(groupCell, factory.GetOrCreateElement(new PlainCell(groupRow), parent));
    }

    /// <summary>
    /// A plain text cell that names its row model without being an auto or custom cell.
    /// </summary>
    private sealed class PlainCell(object? rowModel) : ICell, IRowModelCell
    {
        public bool CanEdit => false;
        public BeginEditGestures EditGestures => BeginEditGestures.None;
        public object? Value => "x";
        public object? RowModel => rowModel;
    }

    private static (Window Window, DataGridView View) Show(DataGridViewModel viewModel)
    {
        var view = new DataGridView { DataContext = viewModel };
        var window = new Window { Width = 800, Height = 400, Content = view };
        window.Show();
        // Show returns only once at least one row is realized, so callers can read rows at once.
        WaitFor(() => Rows(view).Length > 0, () => "no rows");
        return (window, view);
    }

    /// <summary>
    /// The realized rows of the main grid, top to bottom: groups as "[value]", trades by id.
    /// </summary>
    private static string Rows(DataGridView view)
    {
        var grid = view.FindControl<TreeDataGrid>("MainTdg")!;
        // RowsPresenter can be null, and then Rows returns an empty string. Hidden and placeholder
        // rows are dropped, and the rest are sorted by RowIndex to read top to bottom.
        var rows = grid.RowsPresenter?.GetRealizedElements().OfType<TreeDataGridRow>()
            .Where(row => row.IsVisible && row.Model is TradeRow { IsPlaceholder: false })
            .OrderBy(row => row.RowIndex)
            .Select(row => (TradeRow)row.Model!)
            .Select(row => row.IsGroup ? $"[{row.GroupValue}]" : row.Row.Id.ToString()) ?? [];
        return string.Join(" ", rows);
    }

    private static string ColumnHeaders(DataGridView view) =>
        string.Join(" ", view.FindControl<TreeDataGrid>("MainTdg")!.GetVisualDescendants().OfType<ColumnHeaderView>()
            .Select(h => ((ViewModels.DataGrid.Columns.ColumnHeaderViewModel)h.DataContext!).Name));

    private static ColumnHeaderView Header(DataGridView view, string name) =>
        view.FindControl<TreeDataGrid>("MainTdg")!.GetVisualDescendants().OfType<ColumnHeaderView>()
            .First(h => ((ViewModels.DataGrid.Columns.ColumnHeaderViewModel)h.DataContext!).Name == name);

    private static void Click(Window window, Control control)
    {
        // The point is the control's centre in window coordinates. Reading Value throws if the
        // control has no common visual ancestor with the window.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
    }

    private static void WaitFor(Func<bool> condition, Func<string> actual)
    {
        // Each pass sleeps 10 ms, runs queued dispatcher jobs and forces a render timer tick.
        // After 30 seconds the test fails and the message shows the actual state.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
                Assert.Fail("Not reached; now: " + actual());
            Thread.Sleep(10);
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
    }
}
