/*
 * Wraps the risk metrics grid view model as a dashboard widget titled with Header. On
 * initialization it hides the grid's header and toolbox and sets its columns before running the
 * base initialization.
 */
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.RiskMetrics;

public class RiskMetricsWidgetViewModel : WidgetViewModel<RiskMetricsGridViewModel>
{
    public const string Header = "Notional Risk Metrics";

    public RiskMetricsWidgetViewModel(RiskMetricsGridViewModel riskMetrics) : base(riskMetrics, Header)
    {
    }

    protected override async Task OnInitialized()
    {
        Content.DataGrid
            .Configure(x =>
            {
                x.ShowHeader = false;
                x.ShowToolbox = false;
            })
            .WithColumns(SWRiskMetricGridMetaData.Columns.All, SWRiskMetricGridMetaData.Columns.Visible);

        await base.OnInitialized();
    }
}
