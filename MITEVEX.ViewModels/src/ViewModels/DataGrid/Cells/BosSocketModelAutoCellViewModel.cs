/*
 * Presents a BosSocketModelViewModel row as a single grid cell whose value is the row itself. The
 * private constructor leaves Create as the only entry point, and Create computes sentiment first.
 */
using MITEVEX.ViewModels.ViewModels.SocketSummary;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class BosSocketModelAutoCellViewModel
    : CellViewModel<BosSocketModelViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private BosSocketModelAutoCellViewModel(
        BosSocketModelViewModel value,
        StandardColumnSettingsViewModel settings,
        Sentiment sentiment)
        : base(value, settings, sentiment)
    {
    }

    public static CellViewModelBase Create(
        object value,
        StandardColumnSettingsViewModel settings,
        ColumnHeaderViewModel columnHeader,
        IRowViewModel row)
    {
        // Sentiment comes from the column header evaluating this row, once per Create call.
        var sentiment = columnHeader.CalculateSentiment(row);
        // Casting the row throws InvalidCastException unless it is a BosSocketModelViewModel, so
        // this factory belongs only to grids of those rows.
        return new BosSocketModelAutoCellViewModel(
            (BosSocketModelViewModel)row,
            settings,
            sentiment);
    }
}
