/*
 * Lists the registration stages, from account creation and email verification through OTP provider
 * choice and setup to the service agreement.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;
using MITEVEX.WebService.Models;
using System.ComponentModel.DataAnnotations;

namespace MITEVEX.ViewModels.ViewModels.Authentication;

public enum RegistrationStage
{
    CreateAccount,
    VerifyEmail,
    SelectOTPProvider,
    SetupOTP,
    UserServiceAgreement
}
