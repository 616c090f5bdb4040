/*
 * Record that adds two decimal volume figures to the shared execution feedback base and interface.
 */
#pragma warning disable
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.DTO.Algo.Execution
{
    public record LimitChaseFeedbackDTO()
        : ExecutionAlgoFeedbackDTO, IExecutionAlgoFeedback
    {
        #region Members

        public decimal TotalVolumeLessReservedVolume { get; set; }
        public decimal VolumeBeyondWhichToPlaceFinalTrade { get; set; }

        #endregion
    }
}
