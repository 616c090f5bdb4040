/*
 * Presents a NotionalRiskMetricViewModel row as a single grid cell whose value is the row itself.
 * The private constructor routes all creation through Create, which computes the row's sentiment
 * first.
 */
using MITEVEX.ViewModels.ViewModels.RiskMetrics;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class NotionalRiskMetricAutoCellViewModel
    : CellViewModel<NotionalRiskMetricViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private NotionalRiskMetricAutoCellViewModel(
        NotionalRiskMetricViewModel value,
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
        // Sentiment comes from the column header evaluating this row, once for each Create call.
        var sentiment = columnHeader.CalculateSentiment(row);
        // The row is cast directly, and any other type throws InvalidCastException, so this
        // factory fits only NotionalRiskMetricViewModel grids.
        return new NotionalRiskMetricAutoCellViewModel(
            (NotionalRiskMetricViewModel)row,
            settings,
            sentiment);
    }
}
