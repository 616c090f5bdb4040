/*
 * Record that adds three fields to the shared feedback base: the latest-interval volume, an
 * optional next placement time in UTC, and a net volume figure.
 */
#pragma warning disable
using System;
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.DTO.Algo.Execution
{
    public record POVFeedbackDTO()
        : ExecutionAlgoFeedbackDTO, IExecutionAlgoFeedback
    {
        #region Members

        public decimal VolumeInLatestInterval { get; set; }
        public DateTime? NextOrderPlacementTimeUTC { get; set; }
        public decimal TotalVolumeLessReservedVolume { get; set; }

        #endregion
    }
}
