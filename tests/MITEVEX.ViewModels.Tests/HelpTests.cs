/*
 * Builds HelpViewModel from a desk's services, with Mail recording sends in place of the email
 * service. The tests run the About, Request a Feature and Report an Issue commands. Each dialog is
 * answered through Dialogs.Answer, which fills in its view model and presses Yes. Mail keeps a
 * subject and body for each send, so a test waits for Sent to reach a count and then reads the
 * text. The last test signs a guest in to check that both mail commands are turned off.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.ViewModels.ViewModels.Help;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// The help menu's dialogs: about, request a feature, report an issue (not for guests).
/// </summary>
public class HelpTests
{
    private sealed class Mail : IEmailService
    {
        /// <summary>
        /// Each send is kept as its subject and plain text; the address lists are not kept.
        /// </summary>
        public List<(string Subject, string Body)> Sent { get; } = [];

        public Task SendEmail(List<string> toEmailAddresses, List<string> bccEmailAddresses, string subject, string plainTextContent)
        {
            Sent.Add((subject, plainTextContent));
            return Task.CompletedTask;
        }

        /// <summary>
        /// For log submissions only the subject and extraPlainText are kept; the attachLogs flag,
        /// the submission type and the algo cache folder are dropped.
        /// </summary>
        public Task SendLogs(string signedInUserEmail, LogSubmissionType submissionType, string subject, string extraPlainText = "", bool attachLogs = true, string algoCacheFolder = "")
        {
            Sent.Add((subject, extraPlainText));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A new view model for each call, built on the desk's credentials, file paths, updater and
    /// diagnostics, with a bare Stub for the execution algo manager.
    /// </summary>
    private static HelpViewModel Help(Desk desk, Mail mail) => new(mail, desk.Get<ICredentialsManager>(), desk.Get<IFilePathService>(),
        desk.Get<IAppUpdater>(), Stub<IExecutionAlgoManager>.Create(), desk.Get<IDiagnosticTool>());

    [Fact]
    public async Task AboutShowsTheVersion()
    {
        await using var desk = await Desk.StartAsync();
        var help = Help(desk, new Mail());

        await help.AboutDialogCommand.ExecuteAsync(null);

        var about = Assert.Single(desk.Dialogs.Shown);
        Assert.Equal("About", about.Title);
        // "1.0.0" is the string that Desk.AppUpdater returns for GetCurrentVersionString.
        Assert.Equal("1.0.0", Assert.IsType<AboutViewModel>(about.Content).CurrentVersion);
    }

    [Fact]
    public async Task AFeatureRequestIsMailedToSupport()
    {
        await using var desk = await Desk.StartAsync();
        await desk.SignIn("ada@example.com");
        var mail = new Mail();
        // Runs on Dialogs' background task after the dialog is recorded: it fills in the form the
        // way a user would, then presses Yes.
        desk.Dialogs.Answer = dialog =>
        {
            var request = Assert.IsType<FeatureRequestViewModel>(dialog.Content);
            request.SelectedRequestType = "New Exchange";
            request.RequestDescription = "Please add Kraken futures.";
            return Task.FromResult<DialogResult?>(DialogResult.Yes);
        };

        // Execute does not wait for the mail, so the test polls Sent rather than asserting
        // straight away.
        Help(desk, mail).FeatureRequestDialogCommand.Execute(null);
        await Desk.Until(() => mail.Sent.Count == 1);

        Assert.Equal(["Request a Feature"], desk.Dialogs.Titles);
        // The signed-in user's email is expected in the subject, and the chosen type and the
        // description in the body.
        Assert.Contains("ada@example.com", mail.Sent[0].Subject);
        Assert.Contains("New Exchange", mail.Sent[0].Body);
        Assert.Contains("Please add Kraken futures.", mail.Sent[0].Body);
    }

    [Fact]
    public async Task AnIssueIsReportedWithTheUsersDescriptionButNotByAGuest()
    {
        await using var desk = await Desk.StartAsync();
        await desk.SignIn("ada@example.com");
        var mail = new Mail();
        var help = Help(desk, mail);
        desk.Dialogs.Answer = dialog =>
        {
            Assert.Equal("Send to Developers", dialog.YesText);
            var report = Assert.IsType<ReportAnIssueViewModel>(dialog.Content);
            report.IssueDescription = "The order book froze.";
            report.AttachLogs = false;
            return Task.FromResult<DialogResult?>(DialogResult.Yes);
        };

        // The command takes a bool argument; false is passed both to CanExecute and to Execute.
        Assert.True(help.ReportAnIssueDialogCommand.CanExecute(false));
        help.ReportAnIssueDialogCommand.Execute(false);
        await Desk.Until(() => mail.Sent.Count == 1);
        // Trim is used because only the text of the title is checked, not any spacing around it.
        Assert.Equal("Report an Issue", desk.Dialogs.Titles.Single().Trim());
        Assert.Contains("The order book froze.", mail.Sent[0].Body);

        // A guest is offered neither report nor request.
        var (guest, _) = desk.SignInState.GuestFor(new MITEVEX.WebService.Models.Device { DeviceIdHash = "guest-device" });
        // IsGuest may not change at once after the switch, hence the wait before the CanExecute
        // checks.
        desk.Get<ICredentialsManager>().SetSignedInUser(guest.User);
        await Desk.Until(() => help.IsGuest);
        Assert.False(help.ReportAnIssueDialogCommand.CanExecute(false));
        Assert.False(help.FeatureRequestDialogCommand.CanExecute(null));
    }
}
