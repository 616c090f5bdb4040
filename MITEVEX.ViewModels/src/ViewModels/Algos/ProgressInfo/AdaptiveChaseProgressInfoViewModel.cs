/*
 * Shows one adaptive-chase feedback snapshot: the reference price and the best price, labelled
 * with the instrument's quote currency. All values are set in the constructor and have private
 * setters.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.ViewModels.Trading;

namespace MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo;

public partial class AdaptiveChaseProgressInfoViewModel : AlgoProgressInfoViewModelBase
{
    public AdaptiveChaseProgressInfoViewModel(AdaptiveChaseFeedbackDTO adaptiveChaseFeedback, AccountInstrumentDTO accountInstrumentDTO)
    {
        ReferencePrice = adaptiveChaseFeedback.ReferencePrice;
        BestPrice = adaptiveChaseFeedback.BestPrice;

        // A null instrument gives an empty currency label instead of null.
        PriceCurrency = accountInstrumentDTO?.QuoteCurrency ?? "";
    }

    [ObservableProperty] public partial string AtSnapshot { get; private set; } = "";
    [ObservableProperty] public partial decimal? ReferencePrice { get; private set; }
    [ObservableProperty] public partial decimal? BestPrice { get; private set; }
    [ObservableProperty] public partial string PriceCurrency { get; private set; }
}
