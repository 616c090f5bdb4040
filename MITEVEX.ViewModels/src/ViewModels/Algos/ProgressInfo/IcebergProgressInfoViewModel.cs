/*
 * Shows the size of the next iceberg child order and the instrument's default quantity currency,
 * both taken once from a single feedback message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using static MITEVEX.Models.DTO.Private.Extensions;

namespace MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo;

public partial class IcebergProgressInfoViewModel : AlgoProgressInfoViewModelBase
{
    public IcebergProgressInfoViewModel(IcebergFeedbackDTO icebergFeedback, AccountInstrumentDTO accountInstrumentDTO)
    {
        // A null size stays null. Otherwise the sign is dropped, so -0.5 shows as 0.5.
        NextOrderQuantity = icebergFeedback.NextOrderPlacementSize is null ? null : Math.Abs(icebergFeedback.NextOrderPlacementSize.Value);
        QuantityCurrency = accountInstrumentDTO?.GetDefaultQuantityCurrency() ?? "";
    }

    [ObservableProperty] public partial decimal? NextOrderQuantity { get; private set; }
    [ObservableProperty] public partial string QuantityCurrency { get; private set; }
}
