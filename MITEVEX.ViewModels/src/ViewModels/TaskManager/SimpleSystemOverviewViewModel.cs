/*
 * Combines four health-monitoring child view models (internet uptime, endpoint ping, time sync and
 * system) into one dockable panel, and passes each lifecycle call to all four at once through
 * Task.WhenAll. It also offers a command that asks for a recipient address and then passes it to a
 * report view model that sends the logs. The injected services are kept only so each run of that
 * command can build a new report view model. No state is carried from one run to the next.
 */
using System.Windows.Input;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Help;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.TimeSync;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.FilePathService;
using static MITEVEX.Utilities.GlobalServices;

namespace MITEVEX.ViewModels.ViewModels.TaskManager;

public class SimpleSystemOverviewViewModel : ViewModelBase, IDockableContent
{
    /// <summary>
    /// The four services are held only to be passed to a new ReportAnIssueViewModel on each run;
    /// this class calls none of them itself.
    /// </summary>
    private readonly IEmailService _emailService;
    private readonly ICredentialsManager _credentialsManager;
    private readonly IFilePathService _filePathService;
    private readonly IDiagnosticTool _diagnosticTool;

    public SimpleSystemOverviewViewModel(
        InternetHealthUptimeViewModel internetHealthUptime,
        InternetHealthEndPointPingViewModel internetHealthEndPointPing,
        TimeSyncNannyViewModel timeSyncNanny,
        SystemNannyViewModel systemNanny,
        IEmailService emailService,
        ICredentialsManager credentialsManager,
        IFilePathService filePathService,
        IDiagnosticTool diagnosticTool)
    {
        InternetHealthUptime = internetHealthUptime;
        InternetHealthEndPointPing = internetHealthEndPointPing;
        TimeSyncNanny = timeSyncNanny;
        SystemNanny = systemNanny;
        _emailService = emailService;
        _credentialsManager = credentialsManager;
        _filePathService = filePathService;
        _diagnosticTool = diagnosticTool;
        // CreateFromTask runs SendLogs asynchronously, and ReactiveCommand reports it as not
        // executable while a run is in progress, so runs cannot overlap.
        SendLogsCommand = ReactiveCommand.CreateFromTask(SendLogs);
    }

    /// <summary>
    /// These are the instances passed to the constructor, exposed read-only so the view can bind
    /// each widget; none is created here.
    /// </summary>
    public InternetHealthUptimeViewModel InternetHealthUptime { get; }
    public InternetHealthEndPointPingViewModel InternetHealthEndPointPing { get; }
    public TimeSyncNannyViewModel TimeSyncNanny { get; }
    public SystemNannyViewModel SystemNanny { get; }

    public ICommand SendLogsCommand { get; }

    /// <summary>
    /// Two dialogs in sequence: first the email address, then the report itself. Nothing is sent
    /// unless both end with Ok.
    /// </summary>
    private async Task SendLogs()
    {
        try
        {
            // The settings are read only to prefill the address with the last logged-in user's
            // email; nothing is written back.
            var engineSettings = DesktopServices.EngineSettingsService.GetEngineSettingsClone();
            var defaultEmail = engineSettings.LastLoggedInUserEmail;
            var emailInput = new TextInputViewModel(defaultEmail, "Email", 100, false);

            var emailResult = await DialogServiceExtensions.ShowDialog(
                DesktopServices.WindowDialogService,
                "Send Logs",
                emailInput,
                "Continue",
                "Cancel",
                new DialogSize(400, 165));

            // Cancelling or leaving the address blank or whitespace ends the flow quietly without
            // opening the report dialog.
            if (emailResult != DialogResult.Ok || string.IsNullOrWhiteSpace(emailInput.Text))
                return;

            var recipientEmail = emailInput.Text.Trim();
            // A fresh report view model is built for each run and receives the trimmed address as
            // the recipient.
            var reportAnIssue = new ReportAnIssueViewModel(
                _emailService,
                _credentialsManager,
                _filePathService,
                _diagnosticTool,
                false,
                recipientEmail);

            // The dialog title comes from the report view model itself, not from a fixed string.
            var result = await DialogServiceExtensions.ShowDialog(
                DesktopServices.WindowDialogService,
                reportAnIssue.Title,
                reportAnIssue,
                "Send to Developers",
                "Cancel",
                new DialogSize(450, 550));

            // Only an explicit Ok sends; any other result discards the report.
            if (result == DialogResult.Ok)
                await reportAnIssue.SendLogs();
        }
        catch (Exception e)
        {
            // Any exception from reading settings, showing the dialogs or sending is logged under
            // the method name and not rethrown, so it never reaches the command.
            await Logger.Error_UI(e, nameof(SendLogs));
        }
    }

    /// <summary>
    /// The four children start together; the returned task completes only after all of them finish,
    /// and it faults if any of them faults. The same holds for StartAsync and StopAsync.
    /// </summary>
    public Task InitializeAsync()
        => Task.WhenAll(
            InternetHealthUptime.InitializeAsync(),
            InternetHealthEndPointPing.InitializeAsync(),
            TimeSyncNanny.InitializeAsync(),
            SystemNanny.InitializeAsync());

    public Task StartAsync()
        => Task.WhenAll(
            InternetHealthUptime.StartAsync(),
            InternetHealthEndPointPing.StartAsync(),
            TimeSyncNanny.StartAsync(),
            SystemNanny.StartAsync());

    /// <summary>
    /// No order is imposed among the children, so none of them waits for another to stop first.
    /// </summary>
    public Task StopAsync()
        => Task.WhenAll(
            InternetHealthUptime.StopAsync(),
            InternetHealthEndPointPing.StopAsync(),
            TimeSyncNanny.StopAsync(),
            SystemNanny.StopAsync());
}
