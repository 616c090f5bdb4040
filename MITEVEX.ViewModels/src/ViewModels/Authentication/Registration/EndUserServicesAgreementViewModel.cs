/*
 * Reads the services agreement HTML from an Avalonia asset once, in the constructor, and exposes
 * it read-only alongside an acceptance flag and fixed version, date and title strings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.IO;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Registration;

public partial class EndUserServicesAgreementViewModel : ViewModelBase
{
    public string EndUserServiceAgreementHTML { get; }

    [ObservableProperty]
    public partial bool TermsOfServiceAccepted { get; set; }

    public string EndUserServicesAgreementVersion { get; } = "6";
    public string EndUserServicesAgreementDate { get; } = "24/11/2026";

    public string Title { get; } = "End User Services Agreement";

    public EndUserServicesAgreementViewModel()
    {
        Uri resource = new("avares://MITEVEX.Views/Assets/EULA.html");
        // A missing asset throws from the constructor, so the view model cannot be created without
        // the agreement file.
        if(!PlatformServices.Assets.Exists(resource))
        {
            throw new Exception("Could not find end user services agreement");
        }     

        // The stream and the reader are both disposed when the constructor ends, after ReadToEnd
        // has copied the whole text into memory.
        using var fs = PlatformServices.Assets.Open(resource);
        using StreamReader sr = new StreamReader(fs);
        EndUserServiceAgreementHTML = sr.ReadToEnd();
    }
}
