/*
 * Sends plain-text email to To and Bcc address lists, and submits logs by submission type with
 * optional extra text, an optional log attachment (on by default) and an optional algo cache
 * folder.
 */
namespace MITEVEX.Models.Interfaces
{
	public interface IEmailService
	{
		Task SendEmail(List<string> toEmailAddresses, List<string> bccEmailAddresses, string subject, string plainTextContent);

		Task SendLogs(string signedInUserEmail, LogSubmissionType submissionType, string subject, string extraPlainText = "", bool attachLogs = true, string algoCacheFolder = "");
	}
}
