/*
 * Record that extends the shared execution feedback base with a planned order count and an
 * optional next order size.
 */
#pragma warning disable
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.DTO.Algo.Execution
{
    public record IcebergFeedbackDTO()
        : ExecutionAlgoFeedbackDTO, IExecutionAlgoFeedback
    {
        #region Members

        public int TotalNumberOfOrdersToPlace { get; set; }
        /// <summary>
        /// Nullable, so it may be absent.
        /// </summary>
        public decimal? NextOrderPlacementSize { get; set; }

        #endregion
    }
}
