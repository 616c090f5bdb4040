/*
 * Code-entry view model for Yubikey logins. Unlike authenticator entry it does not submit
 * automatically, so the login runs only when RequestLoginCommand is executed with the code as its
 * parameter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using System.Windows.Input;
using MITEVEX.WebService.Models;
using MITEVEX.Utilities;
using System.Net.NetworkInformation;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Login
{
    public partial class EnterYubikeyCodeViewModel : ViewModelBase,                                                       
                                                     IEnterOTPCode
    {
        public EnterYubikeyCodeViewModel(LoginDataViewModel loginData,
                                               Func<string, Task> requestLogin)
        {
            LoginData = loginData;
            // The command's string parameter is handed to requestLogin unchanged.
            RequestLoginCommand = ReactiveCommand.Create(requestLogin);
        }

        public LoginDataViewModel LoginData { get; private set; }

        public ICommand RequestLoginCommand { get; private set; }

        /// <summary>
        /// The CommunityToolkit generator turns this field into an observable OTPCode property.
        /// </summary>
        [ObservableProperty] string oTPCode;
    }
}
