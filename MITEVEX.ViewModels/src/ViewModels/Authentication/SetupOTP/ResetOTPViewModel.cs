/*
 * Shows the OTP reset flow as a full page and saves the chosen provider through the Set*
 * user-service calls. Each command runs a base-class step and invokes the callback only when that
 * step returns true; errors are logged, not rethrown.
 */
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;

public partial class ResetOTPViewModel : ResetOTPViewModelBase
{
    private readonly Action _navigateToEnterEmail;

    public ResetOTPViewModel(IUserService userService, string email, Action navigateToEnterEmail) : base(userService, email)
    {
        _navigateToEnterEmail = navigateToEnterEmail;
    }

    public override Task<bool> UpdateOTPTask(IOTPProvider otpProvider)
    {
        return otpProvider.OTPType switch
        {
            MITEVEX.WebService.Models.OTPType.GA => _userService.SetUserOTPGA(_email, otpProvider.OTPToken, otpProvider.OTPKey),
            MITEVEX.WebService.Models.OTPType.YB => _userService.SetUserOTPYB(_email, otpProvider.OTPKey),
            _ => throw new NotImplementedException($"OTP Type: {otpProvider.OTPType} is not supported yet")
        };
    }

    [RelayCommand]
    private async Task NavigateNext()
    {
        try
        {
            // Proceed is true only after the server accepted the settings; the step from the
            // choice to a setup view returns false and stays here.
            if (!await Proceed()) return;
            _navigateToEnterEmail.Invoke();
        }
        catch (Exception error)
        {
            await GlobalServices.Logger.Error_UI(error, nameof(NavigateNext));
            return;
        }
    }

    [RelayCommand]
    private async Task NavigateBack()
    {
        try
        {
            // GoBack is true only when the provider choice already shows, so one back press from a
            // setup view returns to the choice first.
            if (!await GoBack()) return;
            _navigateToEnterEmail.Invoke();
        }
        catch (Exception error)
        {
            await GlobalServices.Logger.Error_UI(error, nameof(NavigateBack));
            return;
        }
    }
}
