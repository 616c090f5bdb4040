/*
 * Record with the same four decimal fields as SmartTWAPFeedbackDTO. Record equality checks the
 * runtime type, so instances of the two never compare equal.
 */
#pragma warning disable
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.DTO.Algo.Execution
{
    public record TheBusyBastardFeedbackDTO()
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
