/*
 * Turns typed authenticator input into a login attempt without a submit button. The raw text is
 * cleaned into OTPCode, and any cleaned value of exactly six characters that parses as an integer
 * is passed to the login callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using MITEVEX.WebService.Models;
using MITEVEX.Utilities;
using System.Net.NetworkInformation;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Login
{
    using ReactiveUI;
    public partial class EnterAuthenticatorCodeViewModel : ViewModelBase,
                                                           IEnterOTPCode
    {
        

        public LoginDataViewModel LoginData { get; }

       

        [ObservableProperty] public partial string RawAuthenticatorCode { get; set; }
        [ObservableProperty] public partial string OTPCode { get; set; }
        public EnterAuthenticatorCodeViewModel(LoginDataViewModel loginData,
                                               Func<string, Task> requestLogin)
        {
            LoginData = loginData;

            // Removes spaces and underscores. For example, "123 45_" becomes "12345", and "123
            // 456" becomes "123456".
            this.WhenAnyValue(x => x.RawAuthenticatorCode).WhereNotNull().Select(x => x.Replace(" ", "").Replace("_", "")).BindTo(this, x => x.OTPCode);

            // Only a six-character value that parses as an int triggers login. "12345" is ignored
            // and "123456" calls requestLogin.
            this.WhenAnyValue(x => x.OTPCode)
                .WhereNotNull()
                .Where(x => x.Length == 6 && int.TryParse(x, out int result))
                .Select(async x => await requestLogin(x))
                .Subscribe();
        }
    }
}
