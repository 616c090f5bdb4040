/*
 * Backs the side bar's help menu. Each action first calls TriggerMenuClosure, then opens the docs
 * through the shell or opens a dialog built from the injected services, and logs any exception
 * through Error_UI instead of letting it escape. The report and feature-request commands share one
 * can-execute observable derived from IsGuest, which the constructor keeps in step with the
 * credentials manager's signed-in user. Each dialog gets a fresh view model, and the follow-up
 * work runs only when the primary button is chosen.
 */
using System.Diagnostics;
using System.Reactive.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.SideBar;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Help
{
    public partial class HelpViewModel : SideBarItemContentBase
    {
        // ------- Services -------
        private readonly IEmailService _emailService;
        private readonly ICredentialsManager _credentialsManager;
        private readonly IFilePathService _filePathService;
        private readonly IAppUpdater _appUpdater;
        private readonly IExecutionAlgoManager _executionAlgoManager;
        private readonly IDiagnosticTool _diagnosticTool;

        // ------- Initialization -------
        public HelpViewModel(IEmailService emailService, ICredentialsManager credentialsManager, IFilePathService filePathService, IAppUpdater appUpdater, IExecutionAlgoManager executionAlgoManager, IDiagnosticTool diagnosticTool)
        {
            _emailService = emailService;
            _filePathService = filePathService;
            _appUpdater = appUpdater;
            _executionAlgoManager = executionAlgoManager;
            _diagnosticTool = diagnosticTool;
            _credentialsManager = credentialsManager;
            // The handler reads SignedInUser again on every change, and a null user counts as not
            // a guest, so IsGuest becomes false. Until this event first fires, IsGuest keeps its
            // default of false.
            _credentialsManager.OnSignedInUserChanged += (_, _) =>
            {
                IsGuest = _credentialsManager.SignedInUser?.IsGuest() ?? false;
            };

            // Inverts IsGuest, so both commands below are enabled only for users who are not
            // guests. This relies on the generated IsGuest property raising change notifications.
            var reportIssueObservable = this.WhenAnyValue(x => x.IsGuest).Select(x => !x);
            // The bool command parameter is passed through as wasUnexpectedAppClosure, so the same
            // command can open either variant of the report dialog.
            ReportAnIssueDialogCommand = ReactiveCommand.CreateFromTask<bool>(ReportAnIssueDialog, reportIssueObservable);
            FeatureRequestDialogCommand = ReactiveCommand.CreateFromTask(FeatureRequestDialog, reportIssueObservable);
        }

        // ------- Properties -------
        public ICommand ReportAnIssueDialogCommand { get; private set; }
        public ICommand FeatureRequestDialogCommand { get; private set; }

        [ObservableProperty]
        public partial bool IsGuest { get; private set; }

        [ObservableProperty]
        public partial bool ShowDirectoryInfo { get; set; } = true;

        // ------- Methods -------
        [RelayCommand]
        private async Task OpenDocs()
        {
            try
            {
                TriggerMenuClosure();

                // UseShellExecute makes the operating system open the address with its default
                // handler. Without it, Process.Start would try to run the address as an
                // executable.
                var psi = new ProcessStartInfo
                {
                    FileName = "https://docs.example/guide",
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception error)
            {
                await GlobalServices.Logger.Error_UI(error, nameof(OpenDocs));
            }
        }

        [RelayCommand]
        private async Task AboutDialog()
        {
            try
            {
                TriggerMenuClosure();
                var aboutViewModel = new AboutViewModel(_appUpdater);
                await aboutViewModel.Show();
            }
            catch (Exception error)
            {
                await GlobalServices.Logger.Error_UI(error, nameof(AboutDialog));
            }
        }

        [RelayCommand]
        private async Task CheckForUpdatesDialog()
        {
            try
            {
                TriggerMenuClosure();
                var checkForUpdates = new CheckForUpdatesViewModel(_appUpdater, _executionAlgoManager);
                // The work dialog is awaited until it closes, and only then is the view model
                // disposed.
                await DesktopServices.WindowDialogService.ShowDoWorkDialog(string.Empty, checkForUpdates, new DialogSize(875, 550));
                checkForUpdates.Dispose();
            }
            catch (Exception error)
            {
                await GlobalServices.Logger.Error_UI(error, nameof(CheckForUpdatesDialog));
            }
        }

        private async Task FeatureRequestDialog()
        {
            try
            {
                TriggerMenuClosure();

                var featureRequest = new FeatureRequestViewModel(_emailService, _credentialsManager);
                var result = await DesktopServices.WindowDialogService.ShowDialog("Request a Feature", featureRequest, "OK", "Close",
                    new DialogSize(400, 450));

                // Any result other than Primary, including closing the window, sends nothing.
                if (result == DialogResult.Primary)
                {
                    await featureRequest.SendFeatureRequest();
                }
            }
            catch (Exception error)
            {
                await GlobalServices.Logger.Error_UI(error, nameof(FeatureRequestDialog));
            }
        }

        /// <summary>
        /// This method is public, so callers other than the command can open the report directly.
        /// With wasUnexpectedAppClosure true, the dialog shows the closure title and SendLogs files
        /// the report as an auto crash.
        /// </summary>
        public async Task ReportAnIssueDialog(bool wasUnexpectedAppClosure = false)
        {
            try
            {
                TriggerMenuClosure();

                var reportAnIssue = new ReportAnIssueViewModel(_emailService, _credentialsManager, _filePathService, _diagnosticTool, wasUnexpectedAppClosure);
                var result = await DesktopServices.WindowDialogService.ShowDialog(reportAnIssue.Title, reportAnIssue, "Send to Developers", "Cancel",
                    new DialogSize(450, 550));

                // SendLogs catches and handles all of its own exceptions. Any error reaching the
                // catch below therefore comes from building or showing the dialog.
                if (result == DialogResult.Primary)
                {
                    await reportAnIssue.SendLogs();
                }
            }
            catch (Exception error)
            {
                await GlobalServices.Logger.Error_UI(error, nameof(ReportAnIssueDialog));
            }
        }
    }
}
