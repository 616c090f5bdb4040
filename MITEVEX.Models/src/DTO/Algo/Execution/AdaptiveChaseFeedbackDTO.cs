#pragma warning disable
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.DTO.Algo.Execution
{
    /// <summary>
    /// The chase's reference price (the one it chases from) and the best price it has seen.
    /// </summary>
    public record AdaptiveChaseFeedbackDTO()
        : ExecutionAlgoFeedbackDTO, IExecutionAlgoFeedback
    {
        #region Members

        public decimal? ReferencePrice { get; set; }
        public decimal? BestPrice { get; set; }
        public decimal TotalVolumeLessReservedVolume { get; set; }
        public decimal VolumeBeyondWhichToPlaceFinalTrade { get; set; }

        #endregion
    }
}
