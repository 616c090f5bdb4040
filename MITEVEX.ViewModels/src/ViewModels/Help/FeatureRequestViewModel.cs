/*
 * Collects a feature request, made of a type from a fixed list and a free-text description, and
 * sends it as an email. The email is built from the sender's identity, the request type and the
 * description. The fields are bound properties, and SendFeatureRequest reads their current values
 * at the moment it is called.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.ViewModels.ViewModels.Help;

public partial class FeatureRequestViewModel : ViewModelBase
{
    private readonly IEmailService _emailService;
    private readonly ICredentialsManager _credentialsManager;

    [ObservableProperty]
    private List<string> _requestTypes = new List<string>() { "New Exchange", "Algo Trading", "Trigger Orders", "Other"};
    
    [ObservableProperty]
    private string? _selectedRequestType;

    [ObservableProperty]
    private string _requestDescription = string.Empty;
    
    public FeatureRequestViewModel(IEmailService emailService, ICredentialsManager credentialsManager)
    {
        _emailService = emailService;
        _credentialsManager = credentialsManager;
    }

    public async Task SendFeatureRequest()
    {
        // With no signed-in user, the identity falls back to "Dev-" followed by the local OS
        // account name.
        var user = _credentialsManager.SignedInUser == null
            ? "Dev-" + Environment.UserName
            : _credentialsManager.SignedInUser.Email;

        var version = "1";

        var releaseType = SelectedRequestType;
        // A null or empty selection is reported as "Unselected".
        if (string.IsNullOrEmpty(releaseType))
        {
            releaseType = "Unselected";
        }

        var toSend = RequestDescription;

        var subject = "Feature Request - Tradedesk User: " + user;
        var to = new List<string> { "support@tradedesk.example" };
        var bcc = new List<string>();

        // CRLF pairs split the body into header, type and description paragraphs; the timestamp is
        // local time.
        var body =
            $"Tradedesk User: {user} requested a new feature: {DateTime.Now}. " +
            $"They are running assembly version: {version}. " +
            $"\r\n\r\n" +
            $"Request Type: {releaseType}. " +
            $"\r\n\r\n" +
            $"User description of the feature: " + toSend;

        // Sends with an empty BCC list; exceptions from the email service reach the caller, since
        // nothing here catches them.
        await _emailService.SendEmail(to, bcc, subject, body);
    }

}
