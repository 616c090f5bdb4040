/*
 * Presents a SWPositionDTOViewModel row as a single grid cell whose value is the row itself.
 * Construction is private, so Create builds every instance after the column header computes the
 * row's sentiment.
 */
using MITEVEX.ViewModels.ViewModels.Positions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class SWPositionDTOAutoCellViewModel
    : CellViewModel<SWPositionDTOViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private SWPositionDTOAutoCellViewModel(
        SWPositionDTOViewModel value,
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
        // The column header derives sentiment from this row each time Create runs, before
        // construction.
        var sentiment = columnHeader.CalculateSentiment(row);
        // The direct cast throws InvalidCastException unless the row is a SWPositionDTOViewModel,
        // so this factory belongs only to such grids.
        return new SWPositionDTOAutoCellViewModel(
            (SWPositionDTOViewModel)row,
            settings,
            sentiment);
    }
}
