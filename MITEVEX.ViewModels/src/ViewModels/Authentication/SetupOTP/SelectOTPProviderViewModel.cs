/*
 * Holds the user's OTP provider choice, which starts at GA, for the reset flow to read when it
 * advances; the command sets it from a command parameter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;

public partial class SelectOTPProviderViewModel : ViewModelBase
{
    public string Title { get; } = "Select OTP Provider";

    [ObservableProperty]
    public partial MITEVEX.WebService.Models.OTPType SelectedOTPProvider { get; set; } = MITEVEX.WebService.Models.OTPType.GA;

    [RelayCommand]
    private void SetSelectedOTPProvider(MITEVEX.WebService.Models.OTPType provider)
    {
        SelectedOTPProvider = provider;
    }
}
