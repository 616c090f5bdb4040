/*
 * Handles the first login step: it validates the entered email, asks the user service whether that
 * account exists, and routes to registration, OTP setup or OTP entry. Progress and errors are
 * shown through LoginData.LoginFeedback, and IsLoggingIn is set during the check and cleared in a
 * finally block on every exit path. Navigation happens through callbacks supplied by the caller.
 */
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using static MITEVEX.Core.Utilities.Extensions;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using System.Net.Mail;
using MITEVEX.WebService.Models;
using static System.Net.WebRequestMethods;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Login
{
    public partial class EnterEmailViewModel : ViewModelBase
    {
        private readonly Action<OTPType> _requestEnterOTP;
        private readonly Action _requestSetupOTP;
        private readonly IUserService _userService;



        public LoginDataViewModel LoginData { get; }

        public ICommand RequestRegistrationCommand { get; }

        public ICommand LoginAsGuestCommand { get; }

        public bool AllowLoginAsGuest { get; }

        public EnterEmailViewModel(LoginDataViewModel loginDataViewModel,
                                   IUserService userService,
                                   Action requestRegistration,
                                   Action<OTPType> requestEnterOTP,
                                   Action requestSetupOTP,
                                   Func<Task> loginAsGuest,
                                   bool allowLoginAsGuest)
        {
            LoginData = loginDataViewModel;
            _requestEnterOTP = requestEnterOTP;
            _requestSetupOTP = requestSetupOTP;
            _userService = userService;
            // Also attached to the "User not found" feedback, so that message offers a Register
            // Now action.
            RequestRegistrationCommand = ReactiveCommand.Create(requestRegistration);
            LoginAsGuestCommand = ReactiveCommand.Create(loginAsGuest);
            AllowLoginAsGuest = allowLoginAsGuest;
        }

        [RelayCommand]
        private async Task NavigateNext()
        {
            try
            {
                //If the keyboard is hidden by the text keyboard button, we need to wait for it to show
                //again before navigating, otherwise the keyboard doesn't set something and it won't log in properly
                await Task.Delay(100);

                // IsLoggingIn is set only here, and the finally block clears it after each early
                // return as well.
                LoginData.LoginFeedback = new OperationFeedback(true, "Checking Email...");
                LoginData.IsLoggingIn = true;
                var email = LoginData.Email;
                if (string.IsNullOrEmpty(email))
                {
                    LoginData.LoginFeedback = new OperationFeedback(false, "Email required");

                    return;
                }

                // Stays false if MailAddress throws, so unparseable input is reported as invalid.
                bool isValidEmail = false;
                try
                {
                    var mailAddress = new MailAddress(email);
                    isValidEmail = mailAddress.Address == email;
                }
                catch (Exception ex)
                {

                }

                if (!isValidEmail)
                {
                    LoginData.LoginFeedback = new OperationFeedback(false, "Enter a valid email");

                    return;
                }

                var userExists = await _userService.UserExists(email);

                // A null result is treated as a failure to reach the server, not as a missing
                // user.
                if (userExists is null)
                {
                    LoginData.LoginFeedback = new OperationFeedback(false, "Error reaching server. Check connection");

                    return;
                }

                if (!userExists.Exists)
                {
                    LoginData.LoginFeedback = new OperationFeedback(false, "User not found. Please Register.", RequestRegistrationCommand, "Register Now");

                    return;
                }

                // An existing user without authentication configured goes to OTP setup instead of
                // code entry.
                if (!userExists.AuthenticationConfigured)
                {
                    _requestSetupOTP.Invoke();

                    return;
                }


                // Clears the checking message before handing off to OTP entry with the account's
                // OTP type.
                LoginData.LoginFeedback = new OperationFeedback();
                _requestEnterOTP.Invoke(userExists.OTPType);
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged, and the feedback keeps whatever was last set.
                await GlobalServices.Logger.Error_UI(ex, nameof(NavigateNext));
            }
            finally
            {
                LoginData.IsLoggingIn = false;
            }
        }
    }
}
