/*
 * Record with the same single order-count field as ScaleFeedbackDTO, built on the shared feedback
 * base.
 */
#pragma warning disable
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.DTO.Algo.Execution
{
    public record SwarmFeedbackDTO()
        : ExecutionAlgoFeedbackDTO, IExecutionAlgoFeedback
    {
        #region Members

        public int TotalNumberOfOrdersToPlace { get; set; }

        #endregion
    }
}
