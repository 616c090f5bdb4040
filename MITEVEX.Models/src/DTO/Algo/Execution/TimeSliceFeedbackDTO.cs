/*
 * Record that adds a planned order count, an optional next placement time and size, and an
 * optional final placement time in UTC to the shared feedback base.
 */
#pragma warning disable
using System;
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.DTO.Algo.Execution
{
    public record TimeSliceFeedbackDTO()
        : ExecutionAlgoFeedbackDTO, IExecutionAlgoFeedback
    {
        #region Members

        public int TotalNumberOfOrdersToPlace { get; set; }
        public DateTime? NextOrderPlacementTimeUTC { get; set; }
        public decimal? NextOrderPlacementSize { get; set; }
        public DateTime? FinalOrderPlacementTimeUTC { get; set; }

        #endregion
    }
}
