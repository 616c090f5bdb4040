/*
 * Record that adds upper, target and lower line values, plus FilledVolumeAbs, to the shared
 * execution feedback base.
 */
#pragma warning disable
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.DTO.Algo.Execution
{
    public record SmartTWAPFeedbackDTO()
        : ExecutionAlgoFeedbackDTO, IExecutionAlgoFeedback
    {
        #region Members

        public decimal UpperDeviationLine { get; set; }
        public decimal TargetVolumeLine { get; set; }
        public decimal LowerDeviationLine { get; set; }
        public decimal FilledVolumeAbs { get; set; }

        #endregion
    }
}
