/*
 * Holds one titled funding row; the nullable rate and APR raise change notifications through
 * generated properties, and the title is set once at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding;

public partial class FundingRateMetricViewModelItem : ViewModelBase
{
    [ObservableProperty]
    private decimal? fundingRate;

    [ObservableProperty]
    private decimal? fundingAPR;

    public FundingRateMetricViewModelItem(string title)
    {
        Title = title;
    }

    public string Title { get; }
}
