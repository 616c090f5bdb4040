/*
 * Copies participation-of-volume feedback into display values that are set once at construction:
 * market volume, realised rate, latest-interval volume, time to next order and quantity currency.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using static MITEVEX.Models.DTO.Private.Extensions;
using MITEVEX.Utilities.Algos;

namespace MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo;

public partial class POVProgressInfoViewModel : AlgoProgressInfoViewModelBase
{
    public POVProgressInfoViewModel(POVFeedbackDTO povFeedback, AccountInstrumentDTO accountInstrumentDTO)
    {
        MarketVolume = povFeedback.MarketVolume ;
        // Only the rate is made absolute, for example -0.12 becomes 0.12. The volumes are copied
        // as they are.
        RealisedParticipateRate = Math.Abs(povFeedback.RealisedParticipationRate);
        VolumeOnLatestInterval = povFeedback.VolumeInLatestInterval;
        // The UTC placement time is turned into text once, here, so this string does not update
        // itself afterwards.
        NextPlacement = AlgoUIHelper.GetTimeToTimeSpanString(povFeedback.NextOrderPlacementTimeUTC);
        // With no instrument, the currency label is empty.
        QuantityCurrency = accountInstrumentDTO?.GetDefaultQuantityCurrency() ?? "";
    }


    [ObservableProperty] public partial decimal MarketVolume { get; private set; }
    [ObservableProperty] public partial decimal RealisedParticipateRate { get; private set; }
    [ObservableProperty] public partial decimal VolumeOnLatestInterval { get; private set; }
    [ObservableProperty] public partial string NextPlacement { get; private set; }
    [ObservableProperty] public partial string QuantityCurrency { get; private set; }
}
