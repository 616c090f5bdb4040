/*
 * Builds a distribution chart of non-zero balances summed per exchange, where the base class's
 * threshold grouping merges small entries, and wraps it in a widget titled "Exchange
 * Distribution". A separate view model forwards each change of its GroupByClassification flag to a
 * callback supplied at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.WebService.Models;
using System.Runtime.Serialization;

namespace MITEVEX.ViewModels.Widgets.BalanceChart
{
    [DataContract]
    public class ExchangeBalanceDistributionChartViewModel : BalanceDistributionChartViewModel
    {
        public ExchangeBalanceDistributionChartViewModel(ISWFunnel funnel,
            MITEVEX.Utilities.Buffers.IBufferManager bufferManager) : base(funnel, bufferManager)
        {
        }

        protected override string BufferName => "ExchangeBalanceDistributionBuffer";

        /// <summary>
        /// Drops balances whose IsNonZero is false and sums the rest by exchange, counting a null
        /// UserCurrency_NAV as 0; groups are sorted by descending total before the dictionary is
        /// built, e.g. exchanges at 700 and 300 give a total of 1000 for GroupByThreshold.
        /// </summary>
        protected override Task GroupBalancesAndUpdateChartData(
            List<SWBalanceDTO> balances)
        {
            var groupedExchangeSeries = balances
                .Where(balance => balance.IsNonZero())
                .GroupBy(balance => balance.ExchangeName)
                .OrderByDescending(grouping => grouping.Sum(balance => balance.UserCurrency_NAV ?? 0))
                .ToDictionary(grouping => grouping.Key.ToString(),
                    grouping => grouping.Sum(x => x.UserCurrency_NAV ?? 0));

            var total = groupedExchangeSeries.Values.Sum();
            // GroupByThreshold returns the entries to plot and outputs the names it merged; only
            // the entry keyed "Other" receives those names.
            var exchangeSeries = GroupByThreshold(groupedExchangeSeries, total,
                out var groupedSeries)
                .Select(kvp => new BalanceSeriesPoco
                {
                    Name = kvp.Key.ToString(),
                    Type = SwChartSeriesType.ExchangeBalance,
                    GroupedSeriesNames =
                        kvp.Key.ToString() == "Other" ? groupedSeries : null,
                    Value = (double)kvp.Value,
                }).ToList();

            // All the work above is synchronous, so a completed task is returned once
            // UpdateChartData has run.
            UpdateChartData(exchangeSeries, false);
            return Task.CompletedTask;
        }
    }

    public class ExchangeBalanceDistributionChartWidgetViewModel(
    ExchangeBalanceDistributionChartViewModel content)
    : WidgetViewModel<ExchangeBalanceDistributionChartViewModel>(content,
        "Exchange Distribution")
    {
    }


    public partial class GroupByClassificationViewModel(Action<bool> updateGroupByClassification) : MITEVEX.Core.ViewModels.ViewModels.ViewModelBase
    {
        [ObservableProperty]
        public partial bool GroupByClassification { get; set; }

        /// <summary>
        /// Runs after GroupByClassification changes (not when the same value is set again) and
        /// forwards the new value to the callback.
        /// </summary>
        partial void OnGroupByClassificationChanged(bool value)
        {
            updateGroupByClassification(value);
        }
    }
}
