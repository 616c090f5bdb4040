/*
 * Holds the values collected across registration stages, plus device and version details fetched
 * once at construction. The constructor starts a background task without awaiting it, so
 * AppVersion, TermsOfServiceVersion and CurrentDevice stay null until that task sets them, and
 * stay null if a step fails. Reset puts the entered values back to empty defaults.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NuGet.Versioning;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Registration
{
    public partial class RegistrationDataViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string? _email;

        [ObservableProperty]
        private string? _name;

        [ObservableProperty]
        private string? _surname;

        [ObservableProperty]
        private string? _affiliateCode;

        [ObservableProperty]
        private OTPType _OTPType;

        [ObservableProperty]
        private string? _OTPKey;

        public SemanticVersion AppVersion { get; private set; } = null!;
        public TermsOfServiceVersion TermsOfServiceVersion { get; private set; } = null!;
        public Device CurrentDevice { get; private set; } = null!;

        public RegistrationDataViewModel(IUserService userService, IAppUpdater appUpdater, IDeviceIdBuilder deviceIdBuilder )
        {
            // The constructor returns immediately; the steps below run in order, and the first
            // exception skips the remaining steps and is only logged. For example, a null from
            // GetCurrentVersion throws and the terms lookup never runs.
            Task.Run(async () =>
            {
                try
                {
                    var deviceComponents = await userService.GetDeviceComponents();
                    // Null components leave CurrentDevice unset, but the version and terms lookups
                    // still run.
                    if(deviceComponents is not null)
                    {
                        CurrentDevice = deviceIdBuilder.GetCurrentDevice(deviceComponents);
                    }          

                    AppVersion = appUpdater.GetCurrentVersion() ?? throw new Exception("Not an installed version of Ixnoren");
                    // The lookup needs the AppVersion assigned on the line above, so these two
                    // lines must stay in this order.
                    TermsOfServiceVersion = await userService.GetRequiredTermsOfService(appUpdater.ApplicationId, AppVersion) ?? throw new Exception($"Could not get required terms of service for app {appUpdater.ApplicationId} version {AppVersion.ToFullString()}");
                }
                catch (Exception ex)
                {
                    await GlobalServices.Logger.Error_UI(ex);
                }
            });
        }

        public void Reset()
        {
            // Fields are set to empty strings rather than null, and the OTP type goes back to
            // Authenticator.
            Email = string.Empty;
            Name = string.Empty;
            Surname = string.Empty;
            AffiliateCode = string.Empty;
            OTPType = OTPType.Authenticator;
            OTPKey = string.Empty;
        }
    }
}
