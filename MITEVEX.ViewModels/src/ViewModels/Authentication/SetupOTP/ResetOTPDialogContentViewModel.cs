/*
 * Runs the OTP reset flow inside a dialog and maps the yes and no buttons onto the base class's
 * Proceed and GoBack steps. NoText shows which step is open: "Cancel" while the provider choice
 * shows, and "Back" once a setup view is open.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;

public partial class ResetOTPDialogContentViewModel : ResetOTPViewModelBase, IDoWorkDialogContent
{
    [ObservableProperty]
    public partial string NoText { get; private set; } = "Cancel";

    public ResetOTPDialogContentViewModel(IUserService userService, string email) : base(userService, email)
    {
        // Do nothing
    }

    public async Task<DialogResult> DoYesWork()
    {
        NoText = "Back";
        // Submitted means the server accepted the new OTP settings; the step from the provider
        // choice to a setup view gives Canceled.
        return await Proceed() ? DialogResult.Submitted : DialogResult.Canceled;
    }

    public async Task<DialogResult> DoNoWork()
    {
        // Still on the provider choice, so the no button only closes the dialog.
        if (NoText == "Cancel") return DialogResult.Closed;

        NoText = "Cancel";
        // GoBack returns false when it leaves a setup view, so the dialog stays open on the
        // provider choice.
        return await GoBack() ? DialogResult.Alternative : DialogResult.Canceled;
    }

    public override Task<bool> UpdateOTPTask(IOTPProvider otpProvider)
    {
        return otpProvider.OTPType switch
        {
            MITEVEX.WebService.Models.OTPType.GA => _userService.UpdateUserOTPGA(_email, otpProvider.OTPToken, otpProvider.OTPKey),
            MITEVEX.WebService.Models.OTPType.YB => _userService.UpdateUserOTPYB(_email, otpProvider.OTPKey),
            _ => throw new NotImplementedException($"OTP Type: {otpProvider.OTPType} is not supported yet")
        };
    }
}
