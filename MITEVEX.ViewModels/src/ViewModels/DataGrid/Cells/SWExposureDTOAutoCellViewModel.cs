/*
 * Presents a SWExposureDTOViewModel row as a single grid cell whose value is the row itself.
 * Create is the only entry point, since the constructor is private, and it asks the column header
 * for sentiment first.
 */
using MITEVEX.ViewModels.ViewModels.Exposures;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class SWExposureDTOAutoCellViewModel
    : CellViewModel<SWExposureDTOViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private SWExposureDTOAutoCellViewModel(
        SWExposureDTOViewModel value,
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
        // Sentiment is derived from the column header and this row once per Create call.
        var sentiment = columnHeader.CalculateSentiment(row);
        // The cast throws InvalidCastException for any row that is not a SWExposureDTOViewModel,
        // so this factory fits only those grids.
        return new SWExposureDTOAutoCellViewModel(
            (SWExposureDTOViewModel)row,
            settings,
            sentiment);
    }
}
