/*
 * Generic container that groups an algo's info, parameters, current feedback and expectations with
 * the account instrument at creation, recent logs and a list of feedback snapshots.
 */
#pragma warning disable
using System.Collections.Generic;
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.DTO.Algo.Execution
{
    public class PersistedAlgo<TParams, TFeedback, TExpectations>
    {
        #region Members

        public AlgoInfoDTO AlgoInfo { get; set; }
        public TParams AlgoParams { get; set; }
        public TFeedback AlgoFeedback { get; set; }
        public TExpectations AlgoExpectationsBase { get; set; }
        public AccountInstrumentDTO AccountInstrumentAtCreation { get; set; }
        public List<AlgoLogEntryDTO> RecentAlgoLogs { get; set; }
        /// <summary>
        /// The snapshots use the same TFeedback type as AlgoFeedback.
        /// </summary>
        public List<TFeedback> AlgoFeedbackSnapshots { get; set; }

        #endregion
    }
}
