/*
 * Collects a YubiKey value for the reset flow and copies each change of OTPKey into OTPToken, so
 * both IOTPProvider members carry the same string.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.WebService.Models;
using ReactiveUI.Binding.Generated;

namespace MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;
using ReactiveUI;

public partial class SetupYubikeyViewModel : ViewModelBase, IOTPProvider
{
    public string Title { get { return "Setup YubiKey"; } }
    public OTPType OTPType { get; } = OTPType.YB;

    [ObservableProperty]
    public partial string OTPKey { get; set; }

    [ObservableProperty]
    public partial string OTPToken { get; set; }

    [ObservableProperty]
    public partial bool ValidationFailed { get; set; } = false;

    public SetupYubikeyViewModel()
    {
        this.WhenAnyValue(x => x.OTPKey)
            .BindTo(this, x => x.OTPToken);
    }

    partial void OnOTPKeyChanged(string value)
    {
        // Editing the key clears the failure flag that the reset flow sets after a rejected
        // attempt.
        ValidationFailed = false;
    }
}
