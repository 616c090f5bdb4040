/*
 * Holds the two-step reset state shared by the dialog and page variants: a provider choice view,
 * then an authenticator or YubiKey setup view, swapped through CurrentView with a matching Title.
 * Proceed moves from the choice to a new setup view. On a setup view it calls the subclass's
 * UpdateOTPTask and publishes the outcome in ResetFeedback. GoBack returns to the choice.
 * Subclasses read each step's bool as "this direction has finished the flow".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;

public abstract partial class ResetOTPViewModelBase : ViewModelBase
{
    protected readonly IUserService _userService;
    /// <summary>
    /// Created once and reused, so returning to it keeps the earlier selection; CurrentView is
    /// compared with it by reference.
    /// </summary>
    protected SelectOTPProviderViewModel _selectOTPProvider;
    protected string _email;

    [ObservableProperty]
    public partial ViewModelBase CurrentView { get; protected set; }
    
    [ObservableProperty]
    public partial string YesText { get; protected set; } = "Next";

    [ObservableProperty]
    public partial string Title { get; private set; }
    
    [ObservableProperty]
    public partial OperationFeedback ResetFeedback { get; private set; } = new();

    public ResetOTPViewModelBase(IUserService userService, string email)
    {
        _userService = userService;
        _email = email;
        _selectOTPProvider = new SelectOTPProviderViewModel();
        CurrentView = _selectOTPProvider;
        Title = "Select OTP Provider";
    }

    [RelayCommand]
    protected async Task<bool> Proceed()
    {
        try
        {
            if (CurrentView == _selectOTPProvider)
            {
                // A fresh setup view is built on each advance, so the authenticator view gets a
                // new random key every time.
                var setup = _selectOTPProvider.SelectedOTPProvider switch
                {
                    WebService.Models.OTPType.GA => new SetupAuthenticatorViewModel(_email),
                    WebService.Models.OTPType.YB => (ViewModelBase)new SetupYubikeyViewModel(),
                    _ => throw new NotSupportedException($"OTP type {_selectOTPProvider.SelectedOTPProvider} not supported")
                };
                CurrentView = setup;
                if (setup is IOTPProvider provider) Title = provider.Title;
                return false;
            }

            if (CurrentView is IOTPProvider otpProvider)
            {
                SetYubikeyValidationFailed(false); //Ensure it's false so it can detect change
                var outcome = await UpdateOTPTask(otpProvider);
                // A failed save flags the YubiKey view, and the view clears the flag when the key
                // is edited.
                SetYubikeyValidationFailed(!outcome);
                ResetFeedback = new OperationFeedback() { IsSuccessful = outcome, Message = outcome ? "Successful" : "Unable to reset OPT" };
                return outcome;
            }

            return false;
        }
        catch (Exception error)
        {
            SetYubikeyValidationFailed(true);

            await GlobalServices.Logger.Error_UI(error, nameof(Proceed));
            return false;
        }
    }

    private void SetYubikeyValidationFailed(bool isFailed)
    {
        // Other setup views have no such flag. Because an unchanged value raises no notification,
        // writing false first makes a repeated true still raise a change.
        if (CurrentView is not SetupYubikeyViewModel yubiVM) return;

        yubiVM.ValidationFailed = false;
        yubiVM.ValidationFailed = isFailed;
    }

    [RelayCommand]
    protected Task<bool> GoBack()
    {
        try
        {
            if (CurrentView is IOTPProvider)
            {
                CurrentView = _selectOTPProvider;
                Title = "Select OTP Provider";
                ResetFeedback = new OperationFeedback();
                return Task.FromResult(false);
            }

            // The provider choice is already showing, so true tells the caller to leave the flow.
            return Task.FromResult(true);
        }
        catch (Exception error)
        {
            _ = GlobalServices.Logger.Error_UI(error, nameof(GoBack));
            return Task.FromResult(false);
        }
    }

    public abstract Task<bool> UpdateOTPTask(IOTPProvider otpProvider);
}
