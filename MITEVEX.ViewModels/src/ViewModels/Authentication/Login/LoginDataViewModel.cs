/*
 * Works out whether the login screen may offer login and registration, based on connectivity,
 * device components, the minimum app version, PC clock sync and whether an x64 process is running
 * on an Arm64 Mac. The constructor loads the last email, subscribes to time-sync, online and
 * updater events, binds a masked email, and starts PerformStartupChecks without awaiting it. Each
 * handler and the startup pass update their own flag. Time-sync, online and startup changes then
 * call UpdateCanLoginAndRegister, which sets CanLogin and CanRequestRegistration in a fixed
 * priority order. WaitForInitialise completes after the first successful startup pass, and Dispose
 * removes the three subscriptions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Utilities;
using static MITEVEX.ViewModels.Services.DesktopServices;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using WebServerTypes = MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Login
{
    using ReactiveUI;
    public partial class LoginDataViewModel : ViewModelBase, IDisposable
    {
        #region Private Fields

        private readonly ISystemService _systemService;
        private readonly IAppUpdater _appUpdater;
        private readonly IDisposable _appUpdaterSubscription;
        private readonly IUserService _userService;
        private readonly OnlineMonitor _onlineMonitor;

        [ObservableProperty]
        public partial string Email { get; set; }
        [ObservableProperty]
        public partial string MaskedEmail { get; private set; }

        [ObservableProperty]
        private WebServerTypes.OTPType _oTPType;
        [ObservableProperty]
        public partial bool CanLogin { get; private set; }
        [ObservableProperty]
        public partial bool IsInitialized { get; private set; }
        [ObservableProperty]
        public partial bool CanRequestRegistration { get; private set; }
        [ObservableProperty]
        public partial bool AppMeetsMinimumVersion { get; private set; }
        [ObservableProperty]
        public partial bool IsUpdateAvailable { get; private set; }
        [ObservableProperty]
        public partial bool IsPCTimeInSync { get; private set; }
        [ObservableProperty]
        public partial bool IsOnline { get; private set; }
        [ObservableProperty]
        public partial WebServerTypes.DeviceComponents DeviceComponents { get; private set; }
        [ObservableProperty]
        private bool _isLoggingIn;
        [ObservableProperty]
        private OperationFeedback _loginFeedback = new OperationFeedback();

        /// <summary>
        /// Completed by the first successful PerformStartupChecks. Later reruns find the task
        /// already complete and skip SetResult.
        /// </summary>
        private TaskCompletionSource _init = new TaskCompletionSource();

        /// <summary>
        /// Starts true so the first out-of-sync reading is logged. It is cleared after logging and
        /// set again only by an in-sync reading, so each out-of-sync stretch is logged once.
        /// </summary>
        private bool _hasReversedSinceLastOutOfSyncLog = true;
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked, so at most one delayed startup rerun is
        /// pending.
        /// </summary>
        private int _startupRerunScheduled;
        [ObservableProperty]
        public partial bool IsArchitectureMismatch { get; private set; }

        #endregion

        #region Public Props

        public WebServerTypes.Computer LoggedInComputer { get; set; }
        public Task WaitForInitialise => _init.Task;

        #endregion

        #region Constructor 
        public LoginDataViewModel(ISystemService systemService,
                                  IAppUpdater appUpdater,
                                  IUserService userService,
                                  OnlineMonitor onlineMonitor)
        {
            _systemService = systemService;
            _appUpdater = appUpdater;
            _userService = userService;
            _onlineMonitor = onlineMonitor;

            Email = EngineSettingsService.GetEngineSettingsClone().LastLoggedInUserEmail;
            // A stored email ending in "@sw" in any letter case is not prefilled. A null email
            // stays null because the check falls back to false.
            if (Email?.ToLower().EndsWith("@sw") ?? false) Email = string.Empty;

            systemService.SubscribeToPCTimeSyncStatusChanged(SWSubscribeType.Subscribe, OnPCTimeSyncStatusChanged);
            onlineMonitor.SubscribeToOnlineStatusChanged(SWSubscribeType.Subscribe, OnOnlineStatusChanged);

            // Kept so Dispose can end the updater subscription.
            _appUpdaterSubscription = _appUpdater.AppUpdaterState.Subscribe(AppUpdaterStateUpdated);

            // MaskedEmail is recomputed on every change to Email.
            this.WhenAnyValue(x => x.Email)
                .Select(GetMaskedEmail)
                .BindTo(this, x => x.MaskedEmail);

            // Not awaited, so the constructor returns before the checks finish. Failures are
            // caught and logged inside the method.
            PerformStartupChecks();
        }
        #endregion

        #region Private Methods
        private Task OnOnlineStatusChanged(OnlineMonitorEventArgs args)
        {
            IsOnline = args.IsOnline;
            UpdateCanLoginAndRegister();
            return Task.CompletedTask;
        }

        private async void AppUpdaterStateUpdated(AppUpdaterState state)
        {
            try
            {
                // A state reported while an update check is still running changes nothing.
                if (state.State == AppUpdaterStateEnum.CheckingForUpdates)
                    return;

                // AppMeetsMinimumVersion keeps its previous value when the state carries no
                // version verdict.
                if (state.MeetsMinimumVersion.HasValue)
                    AppMeetsMinimumVersion = state.MeetsMinimumVersion.Value;

                IsUpdateAvailable = state.UpdateInfo != null;
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error(ex, nameof(AppUpdaterStateUpdated));
            }
        }

        private string GetMaskedEmail(string email)
        {
            if (email == null || !email.Contains("@")) return string.Empty;
            return $"{email[0]}{new string('*', 4)}{email.Substring(email.IndexOf('@'))}";
        }

        private async Task PerformStartupChecks()
        {
            try
            {
                // True only for an x64 process running on an Arm64 macOS machine.
                IsArchitectureMismatch =
                    OperatingSystem.IsMacOS() &&
                    RuntimeInformation.OSArchitecture == Architecture.Arm64 &&
                    RuntimeInformation.ProcessArchitecture == Architecture.X64;

                // Components, version, update and time sync are awaited in turn. Only then is the
                // online flag read and the gates computed, so UpdateCanLoginAndRegister sees every
                // value from this pass.
                DeviceComponents = await _userService.GetDeviceComponents();
                AppMeetsMinimumVersion = await _appUpdater.MeetsMinimumVersion();
                var updateAvailable = await _appUpdater.CheckForUpdatesAsync();
                IsUpdateAvailable = updateAvailable != null;


                await UpdateTimeSyncValues();

                IsOnline = _onlineMonitor.OnlineAtLastCheck;

                UpdateCanLoginAndRegister();

                // Guarded because this method reruns while device components are missing, and
                // SetResult on a completed source would throw.
                if (!_init.Task.IsCompleted) _init.SetResult();

                IsInitialized = true;
            }
            catch (Exception ex)
            {
                // On any failure both gates close, IsInitialized stays false and WaitForInitialise
                // does not complete.
                CanLogin = false;
                CanRequestRegistration = false;
                await GlobalServices.Logger.Error(ex, nameof(PerformStartupChecks));
            }
        }

        private async Task OnPCTimeSyncStatusChanged(StatusChangedDTO<NannyStatus> dto)
        {
            await UpdateTimeSyncValues();
        }

        private async Task UpdateTimeSyncValues()
        {
            try
            {
                var timeStatus = await _systemService.IsPCTimeInSync();
                IsPCTimeInSync = timeStatus.Item1;

                // Item1 is the sync verdict and Item2 the offset in milliseconds used in the log
                // message.
                if (!timeStatus.Item1 && _hasReversedSinceLastOutOfSyncLog)
                {
                    _hasReversedSinceLastOutOfSyncLog = false;
                    await GlobalServices.Logger.Error($"Time is out of sync by {timeStatus.Item2} milliseconds", nameof(UpdateTimeSyncValues));
                }
                else if (timeStatus.Item1)
                {
                    _hasReversedSinceLastOutOfSyncLog = true;
                }

                UpdateCanLoginAndRegister();
            }
            catch (Exception ex)
            {
                // Nested so that a failure while logging cannot escape this method, which is also
                // run from the time-sync event handler.
                try
                {
                    await GlobalServices.Logger.Error(ex, nameof(UpdateTimeSyncValues));
                }
                catch (Exception) { /* Ignored */ }
            }
        }

        /// <summary>
        /// Checks run in priority order and the first one that fails decides both flags. For
        /// example, if the machine is online, components are loaded and the version is fine but the
        /// clock is out of sync, CanLogin becomes false and CanRequestRegistration true.
        /// </summary>
        private void UpdateCanLoginAndRegister()
        {
            if(!IsOnline)
            {
                CanLogin = false;
                CanRequestRegistration = false;
                return;
            }

            if (DeviceComponents == null)
            {
                CanLogin = false;
                CanRequestRegistration = false;

                // While DeviceComponents is null, at most one full rerun is pending at a time,
                // one second later. This repeats until the components load or the machine goes
                // offline.
                if (Interlocked.CompareExchange(ref _startupRerunScheduled, 1, 0) == 0)
                {
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(1000);
                        // The flag is reset before the rerun, so the rerun's own pass through this
                        // method can schedule the next attempt if components are still null.
                        Interlocked.Exchange(ref _startupRerunScheduled, 0);
                        await PerformStartupChecks();
                    });
                }

                return;
            }

            if (!AppMeetsMinimumVersion)
            {
                CanLogin = false;
                CanRequestRegistration = false;
                return;
            }

            // Clock drift blocks login but still allows a registration request. Because this check
            // comes before the architecture check, an out-of-sync machine with a mismatch also
            // gets registration set to true.
            if (!IsPCTimeInSync)
            {
                CanLogin = false;
                CanRequestRegistration = true;
                return;
            }

            if (IsArchitectureMismatch)
            {
                CanLogin = false;
                CanRequestRegistration = false;
                return;
            }

            CanLogin = true;
            CanRequestRegistration = true;
        }

        /// <summary>
        /// Removes the time-sync and online subscriptions with the same delegates that were
        /// registered in the constructor, then ends the updater subscription.
        /// </summary>
        public void Dispose()
        {
            _systemService?.SubscribeToPCTimeSyncStatusChanged(SWSubscribeType.Unsubscribe, OnPCTimeSyncStatusChanged);
            _onlineMonitor.SubscribeToOnlineStatusChanged(SWSubscribeType.Unsubscribe, OnOnlineStatusChanged);
            _appUpdaterSubscription.Dispose();
        }
        #endregion
    }
}
