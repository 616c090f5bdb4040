/*
 * Builds legend entries for the TWAP chart, grouped by series name. Each series tagged with a
 * SwChartTag is handled on the main-thread scheduler. It either joins the existing item of the
 * same name or starts a new AlgoChartLegendItemViewModel that carries the algo parameters and
 * account instrument, and the item is then themed to the current dark setting.
 */
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Algos.Charting;

public class AlgoTwapSwCartesianChartLegendViewModel(
    CartesianChartViewModel chart,
    ObservableCollection<ChartSeries<DateTimePoint>> chartSeriesCollection,
    ExecutionAlgoParameters algoParameters,
    AccountInstrumentDTO accountInstrument)
    : SwCartesianChartLegendViewModel(chart, chartSeriesCollection, null, null, true, true)
{

    ExecutionAlgoParameters _algoParameters = algoParameters;
    AccountInstrumentDTO _accountInstrument = accountInstrument;

    protected override void AddLegendItem(ISeries<DateTimePoint> series)
    {
        // Series without a SwChartTag get no legend entry.
        if (series.Tag is not SwChartTag swChartTag)
        {
            return;
        }
        var name = series.Name ?? swChartTag.Type.ToString();

        // LegendItems is changed only inside this scheduled callback, and exceptions there are
        // logged.
        _ = RxApp.MainThreadScheduler.Schedule(async () =>
        {
            try
            {
                // Matching by name lets same-named series, such as the two boundary series, share
                // one item.
                var legendItem = this.LegendItems.OfType<AlgoChartLegendItemViewModel>().FirstOrDefault(item => item.Name == series.Name);
                if (legendItem != null)
                {
                    legendItem.AddChartItemToLegendCollection(series);
                }
                else
                {
                    legendItem = new AlgoChartLegendItemViewModel(
                        [series],
                        swChartTag.Type,
                        name,
                        IsDarkTheme,
                        Chart.InstanceId,
                        this._algoParameters,
                        this._accountInstrument);
                    this.LegendItems.Add(legendItem);
                }
                // Theming runs after every add, for new and existing items alike.
                legendItem.ThemeLegendItem(IsDarkTheme);
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(this.AddLegendItem));
            }
        });
    }
}
