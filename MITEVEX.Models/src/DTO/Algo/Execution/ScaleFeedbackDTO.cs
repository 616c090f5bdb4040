/*
 * Record that adds only a planned order count to the shared execution feedback base.
 */
#pragma warning disable
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.DTO.Algo.Execution
{
    public record ScaleFeedbackDTO()
        : ExecutionAlgoFeedbackDTO, IExecutionAlgoFeedback
    {
        #region Members

        public int TotalNumberOfOrdersToPlace { get; set; }

        #endregion
    }
}
