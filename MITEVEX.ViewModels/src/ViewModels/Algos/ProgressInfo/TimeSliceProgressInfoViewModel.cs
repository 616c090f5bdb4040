/*
 * Turns time-slice feedback into display text and numbers: time until the final order, time until
 * the next order, the next order's size, and the quantity currency.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.DTO.Private;
using static MITEVEX.Models.DTO.Private.Extensions;
using MITEVEX.Utilities.Algos;
using MITEVEX.Models.DTO.Algo.Execution;

namespace MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo;

public partial class TimeSliceProgressInfoViewModel : AlgoProgressInfoViewModelBase
{
    public TimeSliceProgressInfoViewModel(TimeSliceFeedbackDTO timeSliceFeedback, AccountInstrumentDTO accountInstrumentDTO)
    {
        // Both UTC times are formatted once in the constructor. Nothing in this class recomputes
        // them later.
        TimeRemaining = AlgoUIHelper.GetTimeToTimeSpanString(timeSliceFeedback.FinalOrderPlacementTimeUTC);
        NextPlacement = AlgoUIHelper.GetTimeToTimeSpanString(timeSliceFeedback.NextOrderPlacementTimeUTC);
        // A null size stays null. A value such as -2 is shown as 2.
        NextOrderQuantity = timeSliceFeedback.NextOrderPlacementSize is null ? null : Math.Abs(timeSliceFeedback.NextOrderPlacementSize.Value);
        QuantityCurrency = accountInstrumentDTO?.GetDefaultQuantityCurrency() ?? "";
    }

    [ObservableProperty] public partial string TimeRemaining { get; private set; }
    [ObservableProperty] public partial string NextPlacement { get; private set; }
    [ObservableProperty] public partial decimal? NextOrderQuantity { get; private set; }
    /// <summary>
    /// Unlike the other properties, this setter is public, so code outside the class can change the
    /// currency label.
    /// </summary>
    [ObservableProperty] public partial string QuantityCurrency { get; set; }
}
