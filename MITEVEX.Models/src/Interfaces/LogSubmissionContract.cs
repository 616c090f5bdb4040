/*
 * Holds the header names, schema value and string tokens a log submission uses to label itself,
 * mapping each LogSubmissionType to a fixed token and to a legacy subject prefix.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
    public static class LogSubmissionContract
    {
        /// <summary>
        /// Header names sent with a submission; Schema is the value paired with SchemaHeader.
        /// </summary>
        public const string SchemaHeader = "X-Ixnoren-Log-Schema";
        public const string TypeHeader = "X-Ixnoren-Log-Type";
        public const string Schema = "1";

        /// <summary>
        /// Each of the four known types maps to a distinct token; any other value, such as an
        /// undefined cast, throws ArgumentOutOfRangeException.
        /// </summary>
        public static string TypeToken(LogSubmissionType type)
            => type switch
            {
                LogSubmissionType.UnexpectedAppClosure => "unexpected-app-closure",
                LogSubmissionType.UserReportedIssue => "user-reported-issue",
                LogSubmissionType.AlgoIssue => "algo-issue",
                LogSubmissionType.AutomationIssue => "automation-issue",
                _ => throw new ArgumentOutOfRangeException(nameof(type))
            };

        // Deprecated compatibility shim for pre-kind logs clients. The server derives
        // LogSubmissionType from type token / body header first; email subjects may be
        // renamed and must not drive server-side behavior.
        public static string LegacySubjectPrefix(LogSubmissionType type)
            => type switch
            {
                LogSubmissionType.UnexpectedAppClosure => "User Log - Unexpected App Closure ",
                LogSubmissionType.UserReportedIssue => "User Log - Report an Issue ",
                LogSubmissionType.AlgoIssue => "Algo Issue Report",
                LogSubmissionType.AutomationIssue => "Automation Issue Report",
                _ => throw new ArgumentOutOfRangeException(nameof(type))
            };
    }
}
