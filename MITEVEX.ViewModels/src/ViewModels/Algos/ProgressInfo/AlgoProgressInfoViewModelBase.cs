/*
 * Base for per-algorithm progress panels. Its factory chooses the panel from the runtime type of
 * the feedback.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo;

public abstract class AlgoProgressInfoViewModelBase : ViewModelBase
{
    /// <summary>
    /// Only time-slice, POV, iceberg and adaptive-chase feedback get a panel. Any other feedback
    /// returns null, which callers must handle. A null instrument is passed through unchanged.
    /// </summary>
    public static AlgoProgressInfoViewModelBase Create(ExecutionAlgoFeedbackDTO feedback, AccountInstrumentDTO ?accountInstrumentDTO)
    {
        return feedback switch
        {
            TimeSliceFeedbackDTO timeSlice => new TimeSliceProgressInfoViewModel(timeSlice, accountInstrumentDTO),
            POVFeedbackDTO pov => new POVProgressInfoViewModel(pov, accountInstrumentDTO),
            IcebergFeedbackDTO iceberg => new IcebergProgressInfoViewModel(iceberg, accountInstrumentDTO),
            AdaptiveChaseFeedbackDTO adaptiveChase => new AdaptiveChaseProgressInfoViewModel(adaptiveChase, accountInstrumentDTO),
            _ => null
        };
    }
}
