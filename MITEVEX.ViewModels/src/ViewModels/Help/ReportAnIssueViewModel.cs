/*
 * Collects a problem report and sends it, with optional attachments, through the email service.
 * The description is validated as it changes, and two overlay prompts set whether general logs and
 * algo diagnostics are attached. The owner calls SendLogs after the dialog's primary button. It
 * runs the diagnostic tool, builds the subject and body, optionally zips recent algo cache files,
 * sends the report, records the send time in the engine settings, and deletes the zip afterwards.
 * Failures are logged and shown in an error window rather than thrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.Help
{
    public partial class ReportAnIssueViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared by the change handler and SendLogs, so both put the same validation text in
        /// Error.
        /// </summary>
        private const string _noDiscriptionError = "Please provide a detailed description of your issue. The more information that you give us, the easier it will be to resolve your issue.";

        // ------- Services -------
        private readonly IEmailService _emailService;
        private readonly ICredentialsManager _credentialsManager;
        private readonly IFilePathService _filePathService;
        /// <summary>
        /// Chooses both the title and the submission type: true files the report as an auto crash,
        /// false as a user report.
        /// </summary>
        private readonly bool _wasUnexpectedAppClosure;
        private readonly IDiagnosticTool _diagnosticTool;
        /// <summary>
        /// Optional contact address. When it holds non-whitespace text, it is added to the front of
        /// the message body.
        /// </summary>
        private readonly string? _contactEmail;


        // ------- Initialization -------
        public ReportAnIssueViewModel(IEmailService emailService, ICredentialsManager credentialsManager, IFilePathService filePathService, IDiagnosticTool diagnosticTool, bool wasUnexpectedAppClosure, string? contactEmail = null)
        {
            _emailService = emailService;
            _credentialsManager = credentialsManager;
            _filePathService = filePathService;
            _wasUnexpectedAppClosure = wasUnexpectedAppClosure;
            _diagnosticTool = diagnosticTool;
            _contactEmail = contactEmail;

            Title = wasUnexpectedAppClosure ? "Unexpected App Closure " : "Report an Issue ";
        }

        // ------- Properties -------
        public string Title { get; private set; }

        [ObservableProperty]
        public partial string IssueDescription { get; set; } = string.Empty;

        [ObservableProperty]
        public partial bool AttachLogs { get; set; } = true;

        [ObservableProperty]
        public partial bool AttachAlgoDiagnostics { get; set; }

        [ObservableProperty]
        public partial string? Error { get; set; }

        // ------- Methods -------
        [RelayCommand]
        private async Task AttachLogsDialog()
        {
            // If no overlay dialog service is resolved, the method does nothing and AttachLogs
            // keeps its current value.
            var overlayDialogService = GetService<IOverlayDialogService>();

            if (overlayDialogService is not null)
            {
                try
                {
                    var attachLogs = new AttachLogsViewModel();

                    var result = await overlayDialogService.ShowMessage("General Logs", attachLogs, "Yes", "No");

                    // Only Yes attaches logs. No or any other result turns them off, even if they
                    // were on before.
                    if (result == DialogResult.Primary)
                        AttachLogs = true;
                    else
                        AttachLogs = false;
                }
                catch (Exception error)
                {
                    await GlobalServices.Logger.Error(error, nameof(AttachLogsDialog));
                    await GlobalServices.Logger.Info("=================================================");
                    await GlobalServices.Logger.Info("The Diagnostic Tool caught a top-level exception.");
                }
            }
        }

        [RelayCommand]
        private async Task AttachAlgoDiagsDialog()
        {
            // Same flow as the logs prompt, but it sets AttachAlgoDiagnostics, which starts false.
            var overlayDialogService = GetService<IOverlayDialogService>();

            if (overlayDialogService is not null)
            {
                try
                {
                    var attachLogs = new AttachAlgoDiagsViewModel();

                    var result = await overlayDialogService.ShowMessage("Algo Diagnostics", attachLogs, "Yes", "No");

                    if (result == DialogResult.Primary)
                        AttachAlgoDiagnostics = true;
                    else
                        AttachAlgoDiagnostics = false;
                }
                catch (Exception error)
                {
                    await GlobalServices.Logger.Error(error, nameof(AttachAlgoDiagsDialog));
                    await GlobalServices.Logger.Info("=================================================");
                    await GlobalServices.Logger.Info("The Diagnostic Tool caught a top-level exception.");
                }
            }
        }

        public async Task SendLogs()
        {
            try
            {
                if (string.IsNullOrEmpty(IssueDescription))
                {
                    Error = _noDiscriptionError;
                }

                // Declared outside Task.Run so the finally block can delete the zip created inside
                // it. It stays empty when no algo cache is attached; File.Exists returns false for
                // an empty path, so nothing is deleted.
                var algoCacheFilePath = "";

                try
                {
                    // The whole send runs on a thread pool thread, so diagnostics, zipping and
                    // sending do not block the caller's thread. Awaiting it keeps the finally
                    // block from running until the work ends.
                    await Task.Run(async () =>
                    {
                        // Run diagnostic tool and make sure logs are up to date
                        try
                        {
                            await _diagnosticTool.RunFullDiagnostic();
                        }
                        catch (Exception error)
                        {
                            await GlobalServices.Logger.Error(error, nameof(SendLogs));
                            await GlobalServices.Logger.Info("=================================================");
                            await GlobalServices.Logger.Info("The Diagnostic Tool caught a top-level exception.");
                        }

                        // Reached even if the diagnostic run failed, since that failure is only
                        // logged.
                        var submissionType = _wasUnexpectedAppClosure
                            ? LogSubmissionType.AutoCrash
                            : LogSubmissionType.UserReport;
                        // With both attachments on, the subject becomes the prefix followed by
                        // "Log Files Attached. Algo Cache Attached. ".
                        var subject = LogSubmissionContract.LegacySubjectPrefix(submissionType);

                        string extraText = "User description: " + IssueDescription;
                        // With a contact email, the body is two lines: the contact line, then the
                        // user description.
                        if (!string.IsNullOrWhiteSpace(_contactEmail!))
                            extraText = "Contact email: " + _contactEmail + Environment.NewLine + extraText;

                        if (AttachLogs)
                            subject += "Log Files Attached. ";

                        if (AttachAlgoDiagnostics)
                        {
                            subject += "Algo Cache Attached. ";
                            // Zipping happens only when algo diagnostics are requested. The
                            // returned path is sent as an attachment and deleted afterwards.
                            algoCacheFilePath = await ZipRecentAlgoCacheFileAndReturnFilePath();
                        }

                        try
                        {
                            await _emailService.SendLogs(_credentialsManager.SignedInUser?.Email, submissionType, subject, extraText,
                                                        AttachLogs, algoCacheFilePath);
                            // The settings clone is edited and written back through UpdateTo.
                            // LogsLastSent is therefore recorded only after the send call returns
                            // without throwing.
                            var settings = DesktopServices.EngineSettingsService.GetEngineSettingsClone();
                            settings.LogsLastSent = DateTime.UtcNow;
                            DesktopServices.EngineSettingsService.UpdateTo(settings);
                        }
                        catch (Exception error)
                        {
                            await GlobalServices.Logger.Error(error, nameof(SendLogs));

                            // The report's own dialog has closed by now: the message opens a window of its own.
                            await PlatformServices.Dispatcher.InvokeAsync(() => DesktopServices.WindowDialogService.ShowDialog("Error", "Report failed to send. Please send an email to support@company.example", "OK")).Unwrap();
                        }
                    });
                }
                finally
                {
                    // Runs whether the send succeeded or threw, so the temporary zip is removed in
                    // both cases.
                    if (File.Exists(algoCacheFilePath)) File.Delete(algoCacheFilePath);
                }
            }
            catch (Exception error)
            {

                // Logging or showing the error can fail too. Those exceptions are swallowed, so
                // SendLogs does not throw to its caller.
                try
                {
                    await GlobalServices.Logger.Error(error, nameof(SendLogs));

                    await PlatformServices.Dispatcher.InvokeAsync(() => DesktopServices.WindowDialogService.ShowDialog("Error", "Report failed to send. Please send an email to support@company.example", "OK")).Unwrap();
                }
                catch (Exception) { }
            }
        }

        private async Task<string> ZipRecentAlgoCacheFileAndReturnFilePath()
        {
            // GetFiles reads only files directly in the cache folder, so it skips the
            // TempCompression subfolder created below and never picks up earlier copies.
            var folder = _filePathService.GetExecutionAlgoCacheFolder();

            var directory = new DirectoryInfo(folder);

            var newFolder = Path.Combine(folder, "TempCompression");
            Directory.CreateDirectory(newFolder);
            var filesToCompress = new List<string>();

            // Takes the 41 most recently written files, newest first, or every file if the folder
            // holds fewer.
            foreach (var file in directory
                     .GetFiles()
                     .OrderByDescending(f => f.LastWriteTimeUtc)
                     .Take(41)
                     .Select(x => x.FullName)
                     .ToList())
            {
                try
                {
                    var newFilePath = Path.Combine(newFolder, Path.GetFileName(file));
                    // A file that fails to copy is logged and skipped, so the zip holds only the
                    // copies that succeeded.
                    File.Copy(file, newFilePath, overwrite: true);

                    filesToCompress.Add(newFilePath);
                }
                catch (Exception error)
                {
                    await GlobalServices.Logger.Error(error, nameof(ZipRecentAlgoCacheFileAndReturnFilePath));
                }
            }

            // The zip sits beside the cache folder, not inside it: for example, C:\data\AlgoCache
            // gives C:\data\AlgoCache.zip.
            var zipPath = folder + ".zip";

            CompressionUtilities.CompressToZipFile(zipPath, filesToCompress);
            return zipPath;
        }

        // ------- Field changing action -------
        partial void OnIssueDescriptionChanged(string value)
        {
            // Called by the generated setter on every change. Error is set for empty or
            // whitespace-only text and cleared as soon as real text appears.
            Error = string.IsNullOrWhiteSpace(value)
                ? _noDiscriptionError
                : null;
        }
    }
}
