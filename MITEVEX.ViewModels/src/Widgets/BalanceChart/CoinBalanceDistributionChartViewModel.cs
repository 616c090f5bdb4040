/*
 * Coin-level balance pie chart that groups non-zero balances two ways: by Classification, and by
 * CoinGecko symbol with BaseCurrency as the fallback. Each grouping is summed in user-currency NAV
 * and sorted in descending order, then reduced with GroupByThreshold. Both results are cached so
 * that toggling GroupByClassification only redraws from the cache without regrouping. The
 * currently selected grouping is sent to UpdateChartData after each update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.Utilities.Buffers;
using System.Runtime.Serialization;

namespace MITEVEX.ViewModels.Widgets.BalanceChart;

[DataContract]
public partial class CoinBalanceDistributionChartViewModel : BalanceDistributionChartViewModel
{
    public CoinBalanceDistributionChartViewModel(ISWFunnel funnel, IBufferManager bufferManager)
        : base(funnel, bufferManager)
    {
    }

    /// <summary>
    /// Passed to the buffer manager when the base class creates the update buffer.
    /// </summary>
    protected override string BufferName => "CoinBalanceDistributionBuffer";

    /// <summary>
    /// Cached slices for each grouping, replaced on every balance update and read when the toggle
    /// changes.
    /// </summary>
    private IEnumerable<BalanceSeriesPoco> _classificationGroupedBalanceData = Array.Empty<BalanceSeriesPoco>();
    private IEnumerable<BalanceSeriesPoco> _coinGroupedBalanceData = Array.Empty<BalanceSeriesPoco>();

    [ObservableProperty]
    public partial bool GroupByClassification { get; set; } = false;

    /// <summary>
    /// Public setter that is handed to the widget header as a callback.
    /// </summary>
    public void UpdateGroupByClassification(bool update)
    {
        GroupByClassification = update;
    }

    partial void OnGroupByClassificationChanged(bool oldValue, bool newValue)
    {
        // Clears the chart first so every slice is rebuilt with the other grouping's series type
        // instead of being updated in place.
        UpdateChartData(GroupByClassification ? _classificationGroupedBalanceData : _coinGroupedBalanceData, clearExisting: true);
    }

    /// <summary>
    /// Groups balances by coin and classification, applies 95% threshold rule with NAV5Percent check, and updates chart data.
    /// Pre-computes both grouping types and caches results for instant toggling.
    /// </summary>
    protected override Task GroupBalancesAndUpdateChartData(List<SWBalanceDTO> balances)
    {
        // Sorted by descending NAV so GroupByThreshold reaches the largest groups first; a missing
        // NAV counts as zero.
        var groupedClassification = balances
            .Where(balance => balance.IsNonZero())
            .GroupBy(balance => balance.Classification)
            .OrderByDescending(grouping => grouping.Sum(balance => balance.UserCurrency_NAV.GetValueOrDefault()))
            .ToDictionary(
                grouping => grouping.Key.ToString(),
                grouping => grouping.Sum(balance => balance.UserCurrency_NAV.GetValueOrDefault()));

        var totalSum = groupedClassification.Values.Sum();
        Dictionary<string, decimal> groupedClassificationSeries = [];

        // With a total of zero or less there are no slices, and UpdateChartData then removes every
        // existing series.
        var classificationBalanceData = totalSum > 0
            ? GroupByThreshold(
                groupedClassification,
                totalSum,
                out groupedClassificationSeries)
            : [];

        // A lazy Select over the finished dictionary, projected again each time it is enumerated;
        // only "Other" gets the breakdown of folded groups.
        _classificationGroupedBalanceData = classificationBalanceData.Select(kvp => new BalanceSeriesPoco
        {
            Name = kvp.Key,
            Type = SwChartSeriesType.ClassificationBalance,
            GroupedSeriesNames = kvp.Key.ToString() == "Other" ? groupedClassificationSeries : null,
            Value = (double)kvp.Value
        })!;

        // Pre-compute coin grouping
        var groupedCoin = balances
            .Where(balance => balance.IsNonZero())
            .GroupBy(balance => string.IsNullOrEmpty(balance.CoinGeckoSymbol) ? balance.BaseCurrency : balance.CoinGeckoSymbol!)
            .OrderByDescending(grouping => grouping.Sum(balance => balance.UserCurrency_NAV.GetValueOrDefault()))
            .ToDictionary(
                grouping => grouping.Key.ToString(),
                grouping => grouping.Sum(balance => balance.UserCurrency_NAV.GetValueOrDefault()));

        Dictionary<string, decimal> groupedCoinSeries = [];

        // Reuses the classification total because both groupings add up the same non-zero
        // balances.
        var coinBalanceData = totalSum > 0
            ? GroupByThreshold(
                groupedCoin,
                totalSum,
                out groupedCoinSeries)
            : [];

        _coinGroupedBalanceData = coinBalanceData.Select(kvp => new BalanceSeriesPoco
        {
            Name = kvp.Key.ToString(),
            Type = SwChartSeriesType.CoinBalance,
            GroupedSeriesNames = kvp.Key.ToString() == "Other" ? groupedCoinSeries : null,
            Value = (double)kvp.Value
        })!;

        // Initial update with currently selected grouping
        UpdateChartData(GroupByClassification ? _classificationGroupedBalanceData : _coinGroupedBalanceData);

        return Task.CompletedTask;
    }
}
