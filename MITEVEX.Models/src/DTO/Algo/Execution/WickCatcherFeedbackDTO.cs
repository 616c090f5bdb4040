#pragma warning disable
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.DTO.Algo.Execution
{
    /// <summary>
    /// The price the wick catcher's orders are placed from, and the volume still free to place.
    /// </summary>
    public record WickCatcherFeedbackDTO()
        : ExecutionAlgoFeedbackDTO, IExecutionAlgoFeedback
    {
        #region Members

        public decimal? ReferencePrice { get; set; }
        public decimal TotalVolumeLessReservedVolume { get; set; }
        public decimal VolumeBeyondWhichToPlaceFinalTrade { get; set; }

        #endregion
    }
}
