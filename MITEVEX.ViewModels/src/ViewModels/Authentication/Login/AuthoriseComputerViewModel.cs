/*
 * Sends an authorisation email for this computer as soon as the view model is built, then waits
 * for the computer to be authorised within a 60-second window. After each successful send it sets
 * a new deadline. If no polling loop is running, it starts one that ticks every 500 ms, updates
 * the animated waiting text and the countdown on the main thread, and asks the user service on
 * every second tick whether the PC is authorised. The loop ends when authorisation arrives or the
 * countdown reaches zero, and then publishes CanProceed. Errors are logged, not thrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static MITEVEX.Core.Utilities.Extensions;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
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
using System.Net.Mail;


namespace MITEVEX.ViewModels.ViewModels.Authentication.Login
{
    public partial class AuthoriseComputerViewModel : ViewModelBase, ICanProceedDialog
    {
        private readonly IUserService _userService;

        private readonly string _computerName;
        private readonly int _computerId;
        /// <summary>
        /// Set while the polling loop runs, so a second call to SendAuthorisationEmail does not
        /// start a second loop.
        /// </summary>
        private bool _currentlyMonitoring;

        [ObservableProperty] public partial bool ValidForExpired { get; private set; }

        /// <summary>
        /// Deadline for the current attempt. Every successful send resets it, and the polling loop
        /// reads it on each tick.
        /// </summary>
        private DateTime _timeOut;
        [ObservableProperty] public partial bool CanProceed { get; private set; }
        [ObservableProperty] public partial string Email { get; private set; }
        /// <summary>
        /// Starts at 60 to match the 60-second window that each send opens.
        /// </summary>
        [ObservableProperty] public partial int SecondsRemainingBeforeTimeout { get; private set; } = 60;
        [ObservableProperty] public partial string WaitingText { get; private set; } = "Pending authorization";
            
        public AuthoriseComputerViewModel(IUserService userService, string email, string computerName, int computerId)
        {
            _userService = userService;
            _computerName = computerName;
            _computerId = computerId;
            Email = email;
            // Runs on a background thread, so the constructor returns without waiting for the
            // email to be sent.
            var task = Task.Run(async () => await SendAuthorisationEmail());
        }

        [RelayCommand]
        public async Task SendAuthorisationEmail()
        {
          

            // With no email address, nothing is sent and no polling starts.
            if(string.IsNullOrEmpty(Email))
            {
                return;
            }

            try
            {
                await _userService.SendAuthorisationEmailAndSetAuthorisationKey(Email, _computerName, _computerId);
            }
            catch (Exception ex)
            {
                // A failed send returns before the deadline is set, so no countdown or polling
                // begins for that attempt.
                await GlobalServices.Logger.Error_UI(ex, nameof(SendAuthorisationEmail));
                return;
            }

            _timeOut = DateTime.Now.AddSeconds(60);


            // While a loop is already running, a resend only moves the deadline. For example,
            // resending with 20 s left restores the full 60 s for the running loop.
            if (_currentlyMonitoring)
                return;

            _currentlyMonitoring = true;

            try
            {
                int periods = 0;
                bool checkAuthorised = false;
                bool canProceed = false;
                while(true)
                {
                    await Task.Delay(500);

                    // Counts 1, 2, 3, 0 and repeats, so the waiting text shows one to three dots
                    // or none.
                    periods++;
                    if (periods > 3)
                        periods = 0;

                    // The bound properties are changed through the main-thread scheduler because
                    // this loop runs on a background thread.
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        WaitingText = "Pending authorization" + new string('.', periods);

                        // Takes the seconds component of the remaining time span. With 12.7 s left
                        // this gives 12, and it goes negative once the deadline has passed.
                        SecondsRemainingBeforeTimeout = (_timeOut - DateTime.Now).Seconds;
                        ValidForExpired = SecondsRemainingBeforeTimeout <= 0;
                    });

                    // The flag flips every tick and starts false, so the service is asked on the
                    // 2nd, 4th, 6th tick and so on, about once a second.
                    if(checkAuthorised)
                    {
                        canProceed = await _userService.IsPCAuthorised(_computerId);
                    }

                    checkAuthorised = !checkAuthorised;

                    if(canProceed || SecondsRemainingBeforeTimeout <= 0)
                    {
                        break;
                    }

                   
                }

                // CanProceed ends up true after authorisation and false after a timeout.
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    CanProceed = canProceed;
                });
               
            }
            catch(Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(SendAuthorisationEmail));
            }
            finally
            {
                // Runs on every exit, including exceptions, so a later send can start a new
                // polling loop.
                _currentlyMonitoring = false;
            }
        }
    }
}
