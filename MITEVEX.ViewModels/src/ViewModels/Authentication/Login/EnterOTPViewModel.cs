/*
 * Hosts the code-entry step of login. From the OTP type already stored in LoginData, it picks a
 * child view model: authenticator entry or Yubikey entry. It also exposes commands for logging in
 * with a code, going back to email entry, and opening a contact-support overlay.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using MITEVEX.WebService.Models;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.ViewModels.ViewModels.Help;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Login
{
    public partial class EnterOTPViewModel : ViewModelBase
    {
   

        public LoginDataViewModel LoginData { get; }

        public IEnterOTPCode SelectedEnterOTP { get; }

        public ICommand RequestEnterEmailCommand { get; }

        public ICommand RequestLoginCommand { get; }

        [RelayCommand]
        private async Task ShowHelp()
        {
            try
            {
                // Asks for the overlay dialog service scoped to the view model. If none is
                // available, help is not shown.
                var porgress = GetService<IOverlayDialogService>(Core.ViewModels.Services.Dialogs.OverlayScope.ViewModel);

                if (porgress is null)
                    return;

                await porgress.ShowMessage("Contact Support", new ContactSupportViewModel());
            }
            catch (Exception ex)
            {
                 await GlobalServices.Logger.Error_UI(ex, nameof(ShowHelp));
            }
        }
          

        public EnterOTPViewModel(LoginDataViewModel loginData,
                                 Func<string, Task> requestLogin,
                                 Action requestEnterEmailCommand)
        {
            LoginData = loginData;
            // The command's string parameter is passed straight to requestLogin as the code.
            RequestLoginCommand = ReactiveCommand.Create(requestLogin);

            // With no callback, RequestEnterEmailCommand stays null and the view has no
            // back-to-email command.
            if (requestEnterEmailCommand != null)
            {
                RequestEnterEmailCommand = ReactiveCommand.Create(requestEnterEmailCommand);
            }

            // Any OTP type other than Authenticator or Yubikey leaves SelectedEnterOTP null.
            SelectedEnterOTP = loginData.OTPType switch
            {
                OTPType.Authenticator => new EnterAuthenticatorCodeViewModel(loginData, requestLogin),
                OTPType.Yubikey => new EnterYubikeyCodeViewModel(loginData, requestLogin),
                _ => null
            };
        }
    }
}
