/*
 * Presents an InstrumentServiceSubscriptionModelViewModel row as a single grid cell whose value is
 * the row itself. Cells are made only through Create, which computes sentiment from the column
 * header and then calls the private constructor.
 */
using MITEVEX.ViewModels.ViewModels.DevTools;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class InstrumentServiceSubscriptionModelAutoCellViewModel
    : CellViewModel<InstrumentServiceSubscriptionModelViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private InstrumentServiceSubscriptionModelAutoCellViewModel(
        InstrumentServiceSubscriptionModelViewModel value,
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
        // The column header works out sentiment from this row on each Create call, before the cell
        // is constructed.
        var sentiment = columnHeader.CalculateSentiment(row);
        // The direct cast throws InvalidCastException if the row has another type, so this factory
        // applies only to InstrumentServiceSubscriptionModelViewModel grids.
        return new InstrumentServiceSubscriptionModelAutoCellViewModel(
            (InstrumentServiceSubscriptionModelViewModel)row,
            settings,
            sentiment);
    }
}
