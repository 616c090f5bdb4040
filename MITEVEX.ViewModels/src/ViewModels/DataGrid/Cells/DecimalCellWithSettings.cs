/*
 * Wraps a decimal as a recyclable grid cell whose changes are tracked through value property
 * notifications. Create asks the column header for the row's sentiment and then unboxes the value,
 * which must be a boxed decimal: a boxed int or double throws InvalidCastException, and null
 * throws NullReferenceException.
 */
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class DecimalCellWithSettings : CellViewModel<decimal>
{
    public override bool SupportsRecycling => true;
    protected override bool UsesValuePropertyNotifications => true;

    private DecimalCellWithSettings(decimal value, StandardColumnSettingsViewModel settings, Sentiment sentiment)
        : base(value, settings, sentiment)
    {
    }

    public static CellViewModelBase Create(object value,
                                           StandardColumnSettingsViewModel settings,
                                           ColumnHeaderViewModel columnHeader,
                                           IRowViewModel row)
    {
        var sentiment = columnHeader.CalculateSentiment(row);
        return new DecimalCellWithSettings((decimal)value, settings, sentiment);
    }
}
