namespace MITEVEX.Models.Interfaces;

/// <summary>
/// What a log submission is about; the server tells the kinds apart by LogSubmissionContract's type
/// token. The shorter names are aliases.
/// </summary>
public enum LogSubmissionType
{
    UnexpectedAppClosure = 0,
    UserReportedIssue = 1,
    AlgoIssue = 2,
    AutomationIssue = 3,
    AutoCrash = UnexpectedAppClosure,
    UserReport = UserReportedIssue,
    AlgoLog = AlgoIssue,
}
