/*
 * Sends email through SendGrid: a general send that builds a plain-text message with To and
 * optional Bcc recipients and file attachments, plus three template-based messages for
 * verification, welcome and device authorization. Log submission gathers local log files and a
 * temporary zip of REST logs, writes a status line per file into the body, and hands everything to
 * the general send with a submission type that adds two log headers. The general send retries up
 * to twice on failure, first without zip attachments and then with none, and logs an error only if
 * the last attempt fails. Each send creates its own SendGrid client from the key read at
 * construction.
 */
using SendGrid;
using SendGrid.Helpers.Mail;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.Interfaces;
using MITEVEX.Engine.Settings;
using MITEVEX.Utilities.FilePathService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using MITEVEX.Engine.Time;

namespace MITEVEX.Engine.Emails
{
    public class EmailService : IEmailService
    {
        /// <summary>
        /// Pairs a file path with how it is read at send time: raw bytes when IsBinary is true,
        /// otherwise as text. The file is only opened when the email is sent, so it must still
        /// exist then.
        /// </summary>
        public class swAttachment
        {
            public swAttachment(string attachmentFilePath, bool isBinary)
            {
                AttachmentFilePath = attachmentFilePath;
                IsBinary = isBinary;
            }





            public string AttachmentFilePath { get; init; }
            public bool IsBinary { get; init; }
        }

        ILogger _logger;
        IAppVersionProvider _appVersionProvider;

        /// <summary>
        /// Field initializers run when the service is constructed, so each instance keeps the key,
        /// sender address and display name that ComSettings.Data held at that moment.
        /// </summary>
        string _apiKey = ComSettings.Data.SendGrid_Key;
        string _fromEmailAddress = ComSettings.Data.SendGrid_Email;
        string _fromDisplayName = ComSettings.Data.SendGrid_Name;

        public EmailService(ILogger logger, IAppVersionProvider appVersionProvider)
        {
            _logger = logger;
            _appVersionProvider = appVersionProvider;
        }

        /// <summary>
        /// Passes an empty attachment array and no submission type, so the message carries no log
        /// headers.
        /// </summary>
        public Task SendEmail(List<string> toEmailAddresses, List<string> bccEmailAddresses, string subject, string plainTextContent)
        {
            return SendEmail(toEmailAddresses, bccEmailAddresses, subject, plainTextContent, Array.Empty<swAttachment>());
        }


        /// <summary>
        /// toEmailAddresses is enumerated directly and must not be null; the Bcc list and the
        /// attachments array may be null and are then skipped.
        /// </summary>
        public async Task SendEmail(List<string> toEmailAddresses, List<string> bccEmailAddresses, string subject, string plainTextContent, swAttachment[] attachments, LogSubmissionType? submissionType = null)
        {
            var client = new SendGridClient(_apiKey);
            var msg = new SendGridMessage();
            msg.From = new EmailAddress(_fromEmailAddress, _fromDisplayName);

            foreach (var toEmailAddress in toEmailAddresses)
            {
                var emailAddress = new EmailAddress(toEmailAddress);
                msg.AddTo(emailAddress);
            }

            if (bccEmailAddresses != null)
            {
                foreach (var bccEmailAddress in bccEmailAddresses)
                {
                    var emailAddress = new EmailAddress(bccEmailAddress);
                    msg.AddBcc(emailAddress);
                }
            }

            if (attachments != null)
            {
                foreach (var attachmentFile in attachments)
                {
                    // An entry with a null or empty path is skipped silently, while a non-empty
                    // path that cannot be opened throws from the read before anything is sent.
                    if (String.IsNullOrEmpty(attachmentFile.AttachmentFilePath) == false)
                    {
                        var attachment = new Attachment();
                        // Only the last path segment becomes the attachment name; the first retry
                        // below matches on this name.
                        attachment.Filename = Path.GetFileName(attachmentFile.AttachmentFilePath);

                        var contentAsBase64 = "";
                        if (attachmentFile.IsBinary)
                        {
                            // its a binary file
                            var contentRawBytes = await File.ReadAllBytesAsync(attachmentFile.AttachmentFilePath);
                            contentAsBase64 = System.Convert.ToBase64String(contentRawBytes);
                        }
                        else
                        {
                            // its plain text (actually log files)
                            var attachmentContent = await new StreamReader(new FileStream(attachmentFile.AttachmentFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEndAsync();
                            // The file was opened with FileShare.ReadWrite, so a log still held
                            // open for writing can be read. ASCII encoding turns every non-ASCII
                            // character into '?' before base64.
                            contentAsBase64 = System.Convert.ToBase64String(Encoding.ASCII.GetBytes(attachmentContent));
                        }

                        attachment.Content = contentAsBase64;

                        msg.AddAttachment(attachment);
                    }
                }
            }

            msg.Subject = subject;
            // Only log submissions get the schema and type headers; the type value comes from
            // LogSubmissionContract.TypeToken.
            if (submissionType.HasValue)
            {
                msg.AddHeader("X-Ixnoren-Log-Schema", "1");
                msg.AddHeader("X-Ixnoren-Log-Type", LogSubmissionContract.TypeToken(submissionType.Value));
            }
            msg.PlainTextContent = plainTextContent;
            var response = await client.SendEmailAsync(msg);

            // Any non-success status, including 413, starts the first retry.
            if (response.IsSuccessStatusCode == false || response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            {

                // try again without zip files
                msg.PlainTextContent = $"{plainTextContent} {Environment.NewLine} {Environment.NewLine} Send failed. Trying to remove all zip attachemnts and send again.";
                // The match is a case-sensitive suffix test on the file name. Example: with
                // app.log and rest_logs.zip attached, the retry sends only app.log, while logs.ZIP
                // would stay attached.
                msg.Attachments?.RemoveAll(x => x.Filename.EndsWith("zip"));
                response = await client.SendEmailAsync(msg);
            }

            if (response.IsSuccessStatusCode == false || response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            {
                // try again without any attachments
                msg.PlainTextContent += ($"{plainTextContent} {Environment.NewLine} {Environment.NewLine} Send failed again. Trying to remove all attachemnts and send again.");
                // The last attempt drops every attachment; the notes appended to the body tell the
                // reader what was removed.
                msg.Attachments = null;
                response = await client.SendEmailAsync(msg);
            }

            // Only the final status is logged. A failed status is not thrown, so the caller's task
            // completes normally either way.
            if (response.IsSuccessStatusCode == false)
            {
                await _logger.Error($"Failed to send logs. Response code from email server is: {response.StatusCode}", "SendEmail");
            }
        }

        /// <summary>
        /// Template keys UserName and EmailCode must match the template's placeholders. The
        /// response is not inspected, so a rejected send still completes without an error from this
        /// method.
        /// </summary>
        public async Task SendVerificationEmail(string toEmailAddress, string userName, string verificationCode)
        {
            var client = new SendGridClient(_apiKey);
            var msg = new SendGridMessage();
            msg.From = new EmailAddress(_fromEmailAddress, _fromDisplayName);

            var emailAddress = new EmailAddress(toEmailAddress);
            msg.AddTo(emailAddress);

            msg.Subject = "Ixnoren Verification Email";
            msg.TemplateId = "SENDGRID_VERIFICATION_TEMPLATE_ID";

            var templateData = new Dictionary<string, String>();
            templateData.Add("UserName", userName);
            templateData.Add("EmailCode", verificationCode);

            msg.SetTemplateData(templateData);

            var response = await client.SendEmailAsync(msg);
        }

        /// <summary>
        /// Fills only first_name and reuses the verification email's subject text.
        /// </summary>
        public async Task SendWelcomeEmail(string toEmailAddress, string firstName)
        {
            var client = new SendGridClient(_apiKey);
            var msg = new SendGridMessage();
            msg.From = new EmailAddress(_fromEmailAddress, _fromDisplayName);

            var emailAddress = new EmailAddress(toEmailAddress);
            msg.AddTo(emailAddress);

            msg.Subject = "Ixnoren Verification Email";
            msg.TemplateId = "SENDGRID_WELCOME_TEMPLATE_ID";

            var templateData = new Dictionary<string, String>();
            templateData.Add("first_name", firstName);

            msg.SetTemplateData(templateData);

            var response = await client.SendEmailAsync(msg);
        }






        /// <summary>
        /// Guid.ToString() gives the default hyphenated 36-character form, so the template receives
        /// that text as authKey.
        /// </summary>
        public async Task SendComputerAuthorizationEmail(string toEmailAddress, string name, Guid authKey)
        {
            var client = new SendGridClient(_apiKey);
            var msg = new SendGridMessage();
            msg.From = new EmailAddress(_fromEmailAddress, _fromDisplayName);

            var emailAddress = new EmailAddress(toEmailAddress);
            msg.AddTo(emailAddress);

            msg.Subject = "Ixnoren Device Authorization";
            msg.TemplateId = "SENDGRID_DEVICE_AUTHORIZATION_TEMPLATE_ID";

            var templateData = new Dictionary<string, String>();
            templateData.Add("authKey", authKey.ToString());
            templateData.Add("device_name", name);

            msg.SetTemplateData(templateData);

            var response = await client.SendEmailAsync(msg);
        }




        /// <summary>
        /// Mails the single group address ComSettings.Data.TheGroup with an empty Bcc list. A blank
        /// signedInUserEmail is replaced by fixed placeholder text in both the subject and the
        /// body.
        /// </summary>
        public async Task SendLogs(string signedInUserEmail, LogSubmissionType submissionType, string subject, string extraPlainText = "", bool attachLogs = true, string algoCacheFolder = "")
        {
            string? restLogsZipFolder = null;
            var a = String.IsNullOrWhiteSpace(signedInUserEmail) ? "No logged in email provided" : signedInUserEmail;
            var toEmailAddresses = new List<string> { ComSettings.Data.TheGroup };
            var bccEmailAddresses = new List<string>();
            var subjectLong = subject + " - Ixnoren User: " + a;
            var logFiles = new List<swAttachment>();
            // The timestamp is UTC from SWDateTime.UTCNow, formatted like 2024-01-31 14:05:09,
            // followed by the running version string.
            var plainTextContent = $"Ixnoren User: {a} sent their log file at: {SWDateTime.UTCNow.ToString("yyyy-MM-dd HH:mm:ss" )} UTC. They are running assembly version: {_appVersionProvider.GetCurrentVersionString()}.\r\n";
            plainTextContent += Environment.NewLine + Environment.NewLine + extraPlainText;

            // The lambda captures plainTextContent and logFiles, so each call appends a status
            // line such as "app.log: attached" or "app.log.1: not found". Only files that
            // File.Exists confirms are queued for attachment.
            Action<string, bool> addFile = (fileFullPath, isBinary) =>
            {
                var fileName = Path.GetFileName(fileFullPath);
                var exists = File.Exists(fileFullPath);
                plainTextContent += "\r\n" + fileName + ": " + (exists ? "attached" : "not found");
                if (exists)
                {
                    logFiles.Add(new swAttachment(fileFullPath, isBinary));
                }
            };

            if (attachLogs)
            {
                var logFile = FilePathService.GetLogFileName();
                addFile(logFile, false);
                // The ".1" name is probed next to the current log; if it is absent, the body just
                // records "not found".
                addFile(logFile + ".1", false);
                addFile(FilePathService.GetUnhandledGlobalExceptionFilePath(), false);
                addFile(FilePathService.GetUnhandledThreadExceptionFilePath(), false);

                // A fresh GUID folder for each call keeps concurrent submissions from sharing one
                // rest_logs.zip. The finally block below deletes it.
                restLogsZipFolder = Path.Combine(Path.GetTempPath(), "IxnorenRestLogs", Guid.NewGuid().ToString("N"));
                var restLogsZipFilePath = Path.Combine(restLogsZipFolder, "rest_logs.zip");

                try
                {
                    Directory.CreateDirectory(restLogsZipFolder);
                    // The returned collection names the REST logs that went into the zip. If it is
                    // empty, the zip is not attached and the body says so.
                    var includedRestLogs = CompressionUtilities.CompressFilesInUseToZipFile(restLogsZipFilePath, FilePathService.GetRestLogFilePaths());

                    if (includedRestLogs.Count > 0)
                    {
                        addFile(restLogsZipFilePath, true);
                        // The names are appended right after the "attached" status that addFile
                        // wrote. Example: "rest_logs.zip: attached (a.log, b.log)".
                        plainTextContent += " (" + String.Join(", ", includedRestLogs) + ")";
                    }
                    else
                    {
                        plainTextContent += "\r\nrest_logs.zip: no REST log files found";
                    }
                }
                catch (Exception e)
                {
                    // A zip failure is logged and noted in the body but not rethrown, so the other
                    // logs are still sent.
                    await _logger.Error(e, "SendLogs");
                    plainTextContent += "\r\nrest_logs.zip: could not be created";
                }
            }

            // The algorithm cache path is probed as a binary attachment whenever it is given, even
            // when attachLogs is false.
            if (!string.IsNullOrEmpty(algoCacheFolder))
            {
                addFile(algoCacheFolder, true);
            }

            try
            {
                await SendEmail(toEmailAddresses, bccEmailAddresses, subjectLong, plainTextContent, logFiles.ToArray(), submissionType);
            }
            finally
            {
                // Running in finally removes the temporary zip folder even when the send throws,
                // for example when an attachment cannot be read. It is null when attachLogs was
                // false.
                DeleteFolderQuietly(restLogsZipFolder);
            }
        }

        /// <summary>
        /// A null or empty folder, as when no zip was built, returns at once. Otherwise the folder
        /// is deleted recursively, and any exception is swallowed so cleanup cannot replace the
        /// send's outcome.
        /// </summary>
        private static void DeleteFolderQuietly(string? folder)
        {
            if (String.IsNullOrEmpty(folder))
            {
                return;
            }

            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            catch (Exception)
            {
                // Intentionally ignored: email has already been submitted or handed to the outer failure path; cleanup must not mask that result.
            }
        }
    }
}
