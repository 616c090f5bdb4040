/*
 * Presents a CurrencyValue as a recyclable grid cell whose value updates arrive as property
 * notifications. Cells are built only through Create, which computes the row's sentiment from the
 * column header and then casts the incoming object. Any value that is not a CurrencyValue makes
 * that cast throw InvalidCastException.
 */
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class CurrencyValueCellWithSettings : CellViewModel<CurrencyValue>
{
    public override bool SupportsRecycling => true;
    protected override bool UsesValuePropertyNotifications => true;

    private CurrencyValueCellWithSettings(CurrencyValue value, StandardColumnSettingsViewModel settings, Sentiment sentiment)
        : base(value, settings, sentiment)
    {
    }

    public static CellViewModelBase Create(object value,
                                           StandardColumnSettingsViewModel settings,
                                           ColumnHeaderViewModel columnHeader,
                                           IRowViewModel row)
    {
        var sentiment = columnHeader.CalculateSentiment(row);
        return new CurrencyValueCellWithSettings((CurrencyValue)value, settings, sentiment);
    }
}
