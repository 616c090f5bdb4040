/*
 * Drives the staged login screen and the status message shown on it. Every stage shares one
 * LoginDataViewModel, and LoginStageViewModel holds the active stage: email entry, OTP entry or
 * OTP reset. Stages move between each other through callbacks that the constructor and the
 * navigation methods pass in. The constructor subscribes to six LoginData properties so that
 * UpdateFeedback reruns whenever any of them changes. Email and guest login both finish in
 * ValidateLoginResponse, which stores the signed-in user and saves settings before
 * LoginSuccessEvent is raised.
 */
using MITEVEX.ViewModels.ViewModels.Help;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.WebService.Models;
using Velopack.Sources;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Login;

using global::System;
using global::System.Collections.Generic;
using global::System.Numerics;
using global::System.Reactive.Linq;
using global::System.Security.Cryptography;
using global::System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;
using MITEVEX.ViewModels.ViewModels.TaskManager;

public partial class LoginViewModel : ViewModelBase, IDisposable
{
	private readonly IUserService _userService;
	private readonly ISystemService _systemService;
	private readonly IAppUpdater _appUpdater;
	private readonly ICredentialsManager _credentialsManager;
	private readonly IDeviceIdBuilder _deviceBuilder;
	/// <summary>
	/// Holds the WhenAnyValue subscription made in the constructor. Dispose releases it so feedback
	/// updates stop once the screen is gone.
	/// </summary>
	private readonly IDisposable _disposable;
	/// <summary>
	/// Created once and reused whenever navigation returns to the email stage, so anything entered
	/// there is kept across stage changes.
	/// </summary>
	private readonly EnterEmailViewModel _enterEmailViewModel;
    private readonly SimpleSystemOverviewViewModel _simpleSystemOverviewViewModel;
    /// <summary>
    /// Set after the first successful InitializeAsync/StartAsync in ShowTimeSyncNanny. It blocks a
    /// second initialisation and tells Dispose whether StopAsync is needed.
    /// </summary>
    private bool _systemOverviewInitialized;

    /// <summary>
    /// The same instance goes to every stage view model, so email, OTP type, feedback and the
    /// logging-in flag are shared across stages.
    /// </summary>
    public LoginDataViewModel LoginData { get; }

	/// <summary>
	/// Awaited after the success event in LoginAsGuest. This class never assigns it, so it must be
	/// set from outside before a guest login reaches that point.
	/// </summary>
	public Task WaitForInitialise { get; set; }

    /// <summary>
    /// Raised by either login path, and only after ValidateLoginResponse returns true.
    /// </summary>
    public event Action? LoginSuccessEvent;

	/// <summary>
	/// The constructor picks one entry at random. Entries containing Environment.NewLine show as
	/// two lines.
	/// </summary>
	readonly IReadOnlyList<string> _taglines = new List<string>() {
		"Simplify your crypto trading with Ixnoren",
        $"Make Money.{Environment.NewLine}Stay Hungry.",
		$"Precise Execution.{Environment.NewLine}Fresh Profits.",
		"Get that Dough",
        $"Your Daily Bread,{Environment.NewLine}Digitally Made.",
		$"Crunch Alpha.{Environment.NewLine}Toast Markets.",
		$"Fresh Trades.{Environment.NewLine}Hot Profits.",
		$"Crunchy Entries.{Environment.NewLine}Juicy Exits."
    };

	/// <summary>
	/// The view shows whichever stage is here. The generated setter raises change notification, so
	/// assigning a new stage swaps the screen.
	/// </summary>
	[ObservableProperty]
	public partial ViewModelBase LoginStageViewModel { get; private set; }

	/// <summary>
	/// True on the email and OTP stages and false on the OTP reset stage.
	/// </summary>
	[ObservableProperty]
	public partial bool ShowErrorMessages { get; private set; } = true;

	[ObservableProperty]
	public partial string Tagline { get; private set; }

	public LoginViewModel(
		IUserService userService, 
		ISystemService systemService, 
		IAppUpdater appUpdater, 
		ICredentialsManager credentialsManager,
		OnlineMonitor onlineMonitor, 
		IDeviceIdBuilder deviceBuilder,
		SimpleSystemOverviewViewModel simpleSystemOverviewViewModel,
		bool allowLogInAsGuest,
		Action requestRegistration)
	{
		_userService = userService;
		_systemService = systemService;
		_appUpdater = appUpdater;
		_credentialsManager = credentialsManager;
		_deviceBuilder = deviceBuilder;
        _simpleSystemOverviewViewModel = simpleSystemOverviewViewModel;
		// LoginData must exist before the email stage, because that stage receives it along with
		// the navigation and guest-login callbacks.
		LoginData = new LoginDataViewModel(systemService, appUpdater, userService, onlineMonitor);
		_enterEmailViewModel = new EnterEmailViewModel(LoginData, userService, requestRegistration, NavigateToEnterOTP, NavigateToSetupOTP, LoginAsGuest, allowLogInAsGuest);
		LoginStageViewModel = _enterEmailViewModel;
        // Next(count) returns 0 to count-1. With the eight taglines here the index is 0 to 7, so
        // it always stays inside the list.
        int index = new Random().Next(_taglines.Count);
		Tagline = _taglines[index];
        // WhenAnyValue emits once straight away and again on any change to the six properties.
        // ObserveOn moves UpdateFeedback onto the UI thread because it writes the bound
        // LoginFeedback.
        _disposable = this
			.WhenAnyValue(x => x.LoginData.DeviceComponents, x => x.LoginData.AppMeetsMinimumVersion, x => x.LoginData.IsPCTimeInSync, x => x.LoginData.IsUpdateAvailable, x => x.LoginData.IsOnline, x => x.LoginData.IsArchitectureMismatch)
			.ObserveOn(RxApp.MainThreadScheduler)
			.Subscribe(async _ => await UpdateFeedback());
	}

	/// <summary>
	/// Goes through the checks in a fixed priority and shows only the first one that fails. For
	/// example, being offline and below the minimum version at once shows only "Computer is
	/// Offline". If every check passes, the message is cleared.
	/// </summary>
	public async Task UpdateFeedback()
	{
		// Waits for LoginData to finish initialising, so the checks read settled values and not
		// defaults.
		await LoginData.WaitForInitialise;
		if (!LoginData.IsOnline)
		{
			LoginData.LoginFeedback = new OperationFeedback
			{
				Message = $"Computer is Offline",
                IsSuccessful = false
            };
            return;
        }
		if (!LoginData.AppMeetsMinimumVersion)
		{
            // Opens the update dialog straight away and waits for it to close before posting the
            // feedback. The feedback's action lets the user open it again.
            await ShowCheckForUpdates();
          LoginData.LoginFeedback = new OperationFeedback
			{
				Message = $"Minimum Version not met",
                IsSuccessful = false,
				ActionText = "Update Now",
				ActionCommand = ReactiveCommand.CreateFromTask<DialogResult>(ShowCheckForUpdates)
            };
            return;
        }
        if (!LoginData.IsPCTimeInSync)
        {
			// Offers a direct sync when the system service can change the clock, and otherwise
			// offers the help overview.
			if(_systemService.CanAdjustPCTime)
			{
                LoginData.LoginFeedback = new OperationFeedback
                {
                    Message = $"System Time Out of Sync",
                    IsSuccessful = false,
                    ActionText = "Sync Now",
                    ActionCommand = ReactiveCommand.CreateFromTask(_systemService.TrySyncPCTime)
                };
            }
			else
			{
                LoginData.LoginFeedback = new OperationFeedback
                {
                    Message = $"System Time Out of Sync",
                    IsSuccessful = false,
                    ActionText = "Show Help",
                    ActionCommand = ReactiveCommand.CreateFromTask(ShowTimeSyncNanny)
                };
            }
            return;
        }
        if (LoginData.IsArchitectureMismatch)
        {
            LoginData.LoginFeedback = new OperationFeedback
            {
				Message = $"Please install the Apple Silicon version of Ixnoren",
                IsSuccessful = false
            };
            return;
        }
        // Marked successful, so an optional update is shown as information and does not block
        // login.
        if (LoginData.IsUpdateAvailable)
        {
            LoginData.LoginFeedback = new OperationFeedback
            {
                Message = $"An updated version is available",
                IsSuccessful = true,
                ActionText = "Update Now",
                ActionCommand = ReactiveCommand.CreateFromTask<DialogResult>(ShowCheckForUpdates)
            };
            return;
        }

        // The empty successful feedback replaces any earlier error left from a previous run.
        LoginData.LoginFeedback = new OperationFeedback
        {
            Message = "",
            IsSuccessful = true
        };
    }
	/// <summary>
	/// Stores the OTP type before building EnterOTPViewModel, which reads it from LoginData. Login
	/// becomes that stage's submit callback, and NavigateToEnterEmail becomes its way back.
	/// </summary>
	private void NavigateToEnterOTP(OTPType otpType)
	{
		try
		{
			LoginData.OTPType = otpType;
			LoginStageViewModel = new EnterOTPViewModel(LoginData, Login, NavigateToEnterEmail);
			ShowErrorMessages = true;
		}
		catch (Exception ex)
		{
			GlobalServices.Logger.Error_UI(ex, nameof(NavigateToEnterOTP));
		}
	}
    private void NavigateToSetupOTP()
	{
		try
		{
			// The reset stage needs an email. Without one, the user stays on the current stage and
			// an error is shown.
			if (string.IsNullOrWhiteSpace(LoginData.Email))
			{
				LoginData.LoginFeedback = new OperationFeedback
				{
					IsSuccessful = false,
					Message = "Email is required"
				};
				return;
			}
			LoginStageViewModel = new ResetOTPViewModel(_userService, LoginData.Email, NavigateToEnterEmail);
			ShowErrorMessages = false;
		}
		catch (Exception ex)
		{
			GlobalServices.Logger.Error_UI(ex, nameof(NavigateToSetupOTP));
		}
    }
    /// <summary>
    /// Returns to the cached email stage and reruns UpdateFeedback so the environment status
    /// replaces any message left from the OTP stages.
    /// </summary>
    private void NavigateToEnterEmail()
	{
		try
		{
			ShowErrorMessages = true;
			LoginStageViewModel = _enterEmailViewModel;
			UpdateFeedback();
		}
		catch (Exception ex)
		{
			GlobalServices.Logger.Error_UI(ex, nameof(NavigateToEnterEmail));
		}
	}
	/// <summary>
	/// Runs email/OTP login in this order: check inputs, build device identity, authenticate,
	/// register an unknown device, then validate the response. Each failure writes feedback and
	/// returns. The finally block clears IsLoggingIn on every path.
	/// </summary>
	private async Task Login(string otp)
	{
		try
		{
			// The short "Preparing" message and delay show progress before the real work. The
			// feedback is then reset so that no stale status remains.
			LoginData.LoginFeedback = new OperationFeedback(true, "Preparing Login...");
			LoginData.IsLoggingIn = true;
			await Task.Delay(100);
			LoginData.LoginFeedback = new OperationFeedback();

			if (string.IsNullOrWhiteSpace(LoginData.Email))
			{
				LoginData.LoginFeedback = new OperationFeedback
				{
					IsSuccessful = false,
					Message = "Email is required"
				};
				return;
			}
            if (LoginData.DeviceComponents == null)
            {
                LoginData.LoginFeedback = new OperationFeedback
                {
                    IsSuccessful = false,
                    Message = "Could not determine device identity"
                };
                return;
            }
            // Builds the device identity sent to the server from the components LoginData
            // collected.
            var currentDevice = _deviceBuilder.GetCurrentDevice(LoginData.DeviceComponents);

            //Still logging in
            LoginData.LoginFeedback = new OperationFeedback(true, "Authenticating...");
            var response = await _userService.Login(LoginData.Email, otp, currentDevice);
			// Three failure checks run in order: no response means the server was not reached; a
			// response without a User shows "Authentication failed" even if Success is false;
			// otherwise the server's own message is shown.
			if (response == null)
            {
                LoginData.LoginFeedback = new OperationFeedback
                {
                    IsSuccessful = false,
                    Message = "Error reaching server. Check connection"
                };
				return;
            }

            //Invalid response
            if (response.User == null)
            {
                LoginData.LoginFeedback = new OperationFeedback
                {
                    IsSuccessful = false,
                    Message = "Authentication failed"
                };
                return;
            }

			if(!response.Success)
            {
                LoginData.LoginFeedback = new OperationFeedback
                {
                    IsSuccessful = false,
                    Message = response.ResponseMessage
                };
				return;
            }

            // A missing session means the server does not know this device yet. The user names it,
            // it is registered, and a session is created for it.
            if (response.User.SessionId == null)
            {
				//New device
                string message = "My New Device";
                var addComputerViewModel = new TextInputViewModel(message, "Device Name", 25, false);
                var dialogResult = await ShowDialog("Add New Device", "Add", null, "Cancel", addComputerViewModel);
                // Any result other than Yes counts as refusal. This includes Cancel and the No
                // returned when no dialog service is available.
                if (dialogResult != DialogResult.Yes)
                {
                    LoginData.LoginFeedback = new OperationFeedback
                    {
                        IsSuccessful = false,
                        Message = "Device not authorised"
                    };
                    return;
                }
                message = addComputerViewModel.Text ?? "";

                LoginData.LoginFeedback = new OperationFeedback(true, "Authorizing Device...");
                // If AddComputer returns null, no session is created. Computer stays null, so
                // ValidateLoginResponse then rejects the login.
                response.Computer = await _userService.AddComputer(response.User.Email, message, currentDevice);
                if (response.Computer != null)
                {
                    response.User.SingedInDeviceId = response.Computer.ComputerId;
                    //Add Session since this is a new device
                    LoginData.LoginFeedback = new OperationFeedback(true, "Creating Session...");
                    response.User.SessionId = await _userService.CreateSession(response.Computer.ComputerId);
                }
            }

            var validLogin = await ValidateLoginResponse(response);
            if (!validLogin)
            {
				return;
            }

            LoginSuccessEvent?.Invoke();
        }
		catch (Exception ex)
		{
			// An exception is shown to the user through its message and also logged.
			LoginData.LoginFeedback = new OperationFeedback
			{
				IsSuccessful = false,
				Message = ex.Message
			};
			await GlobalServices.Logger.Error(ex, nameof(Login));
		}
		finally
		{
			LoginData.IsLoggingIn = false;
        }
    }

	/// <summary>
	/// Follows the email login flow, but with no email or OTP, and first checks that the machine is
	/// a physical one. Unlike Login, it has no step to register a new device.
	/// </summary>
	private async Task LoginAsGuest()
    {
        try
        {
            LoginData.LoginFeedback = new OperationFeedback(true, "Preparing Guest Login...");
            LoginData.IsLoggingIn = true;
            await Task.Delay(100);
            LoginData.LoginFeedback = new OperationFeedback();

            if (LoginData.DeviceComponents == null)
            {
                LoginData.LoginFeedback = new OperationFeedback
                {
                    IsSuccessful = false,
                    Message = "Could not determine device identity"
                };
                return;
            }
            LoginData.LoginFeedback = new OperationFeedback(true, "Detecting Application Environment...");
            var currentDevice = _deviceBuilder.GetCurrentDevice(LoginData.DeviceComponents);
            var (isPhysical, environment, confidence) = await EnvironmentDetector.DetectAsync();
            if (!isPhysical)
            {
                // Before refusing, it reports the rejected attempt to the server with the device
                // hash, the detected environment and the confidence.
                await _userService.SendGuestLoginFailedEmail(currentDevice.DeviceIdHash, environment, confidence);
                LoginData.LoginFeedback = new OperationFeedback
                {
                    IsSuccessful = false,
                    Message = "Guest login not supported on virtual environments"
                };
                return;
            }
            //Still logging in
            LoginData.LoginFeedback = new OperationFeedback(true, "Logging in as Guest...");
            var response = await _userService.LoginAsGuest(currentDevice);
            if (response == null)
            {
                LoginData.LoginFeedback = new OperationFeedback
                {
                    IsSuccessful = false,
                    Message = "Error reaching server. Check connection"
                };
                return;
            }

            //Invalid response
            if (response.User == null)
            {
                LoginData.LoginFeedback = new OperationFeedback
                {
                    IsSuccessful = false,
                    Message = "Authentication failed"
                };
                return;
            }

            if (!response.Success)
            {
                LoginData.LoginFeedback = new OperationFeedback
                {
                    IsSuccessful = false,
                    Message = response.ResponseMessage
                };
                return;
            }
            var validLogin = await ValidateLoginResponse(response);
            if (!validLogin)
            {
                return;
            }

            LoginSuccessEvent?.Invoke();

            // Sits inside the try block, so a failure while waiting is shown as feedback and
            // logged, even though the success event has already been raised.
            await WaitForInitialise;


        }
        catch (Exception ex)
        {
            LoginData.LoginFeedback = new OperationFeedback
            {
                IsSuccessful = false,
                Message = ex.Message
            };
            await GlobalServices.Logger.Error_UI(ex, nameof(LoginAsGuest));
        }
        finally
        {
            LoginData.IsLoggingIn = false;
        }
    }

    /// <summary>
    /// Runs the final checks in this order: required fields, blocked device, device authorisation,
    /// terms of service. It then stores the user and saves the email. Each failure sets feedback
    /// and returns false, and only a full pass returns true.
    /// </summary>
    private async Task<bool> ValidateLoginResponse(LoginResponse response)
    {
        if (response.User == null || response.Computer == null || response.User.SessionId<=0)
        {
            LoginData.LoginFeedback = new OperationFeedback
            {
                IsSuccessful = false,
                Message = "Could not authenticate device"
            };
            return false;
        }

        // The blocked message appears both in a dialog and as persistent feedback.
        if (response.Computer.IsBlocked)
        {
            var message = $"This device is blocked{Environment.NewLine}Please contact support@helpdesk.example";
            await ShowDialog("Device Blocked", "OK", null, null, message);
            LoginData.LoginFeedback = new OperationFeedback
            {
                IsSuccessful = false,
                Message = message
            };
            return false;
        }

        // An unauthorised device needs the user to finish the authorisation dialog. After Yes, the
        // computer object is marked authorised locally so that the checks which follow can
        // continue.
        if (!response.Computer.IsAuthorized)
        {
            var authoriseComputerViewModel = new AuthoriseComputerViewModel(
            _userService,
            response.User.Email,
            response.Computer.Name,
            response.Computer.ComputerId);
            var dialogResult = await ShowDialog("Authorize New Device", "Continue", null, "Cancel", authoriseComputerViewModel);
            if (dialogResult != DialogResult.Yes)
            {
                LoginData.LoginFeedback = new OperationFeedback
                {
                    IsSuccessful = false,
                    Message = "Device not authorized"
                };
                return false;
            }
            response.Computer.Authorize();
        }

        LoginData.LoginFeedback = new OperationFeedback(true, "Checking Terms of Service...");
        // A null result means the terms check is skipped and logged, not treated as a failure.
        // Only a non-null result with the required version unmet asks the user to accept.
        var tosResult = await _userService.UserHasAcknowledgedRequiredTermsOfService(_appUpdater.ApplicationId);
        if (tosResult != null && !tosResult.IsRequiredVersionMet)
        {
            var termsAndConditions = new EndUserServicesAgreementDialogContentViewModel();
	        var shouldProceed = await ShowDialog("Updated End User Services Agreement", "Accept", "Cancel", null, termsAndConditions);
	        if (shouldProceed != DialogResult.Yes)
	        {
		        LoginData.LoginFeedback = new OperationFeedback
		        {
			        IsSuccessful = false,
			        Message = "End User Services Agreement must be acknowledged"
		        };
		        return false;
			}

	        // Records acceptance of the exact required version returned by the check.
	        await _userService.AcknowledgeTermsOfService(tosResult.RequiredVersion.Id);
		}
        else if (tosResult==null)
        {
			await GlobalServices.Logger.Debug("UserHasAcknowledgedRequiredTermsOfService returned null. Skipping TOS");
		}

		if (response.User == null)
        {
            LoginData.LoginFeedback = new OperationFeedback
            {
                IsSuccessful = false,
                Message = "Could not authenticate user"
            };
            return false;
        }
        // The user is stored as signed in before the settings are saved and before the caller
        // raises LoginSuccessEvent.
        _credentialsManager.SetSignedInUser(response.User);
        LoginData.LoginFeedback = new OperationFeedback
        {
            IsSuccessful = true,
            Message = "Success"
        };

        LoginData.LoggedInComputer = response.Computer;

        //Save email
		var newSettings = DesktopServices.EngineSettingsService.GetEngineSettingsClone();
		if (!response.User.IsGuest())
        {
            newSettings.LastLoggedInUserEmail = response.User.Email;
        }
		DesktopServices.EngineSettingsService.UpdateTo(newSettings);

		return true;
    }

    /// <summary>
    /// Opens the system overview with its time-sync section expanded. The overview is initialised
    /// and started only on first use and is kept running for later openings.
    /// </summary>
    private async Task ShowTimeSyncNanny()
    {
        try
        {
            _simpleSystemOverviewViewModel.TimeSyncNanny.IsConstituentsExpanded = true;
            if(!_systemOverviewInitialized)
            {
                await _simpleSystemOverviewViewModel.InitializeAsync();
                await _simpleSystemOverviewViewModel.StartAsync();
                _systemOverviewInitialized = true;
            }            

        await DesktopServices.WindowDialogService
                .ShowDialog("Ixnoren", _simpleSystemOverviewViewModel, new DialogSize(1500,880), new DialogSize(800, 600));
        }
        catch (Exception ex)
        {
          await  GlobalServices.Logger.Error_UI(ex, nameof(ShowTimeSyncNanny));
        }
    }

    /// <summary>
    /// Returns No on both paths, so callers cannot use the result to tell whether an update
    /// happened. The dialog's view model is disposed once the dialog closes.
    /// </summary>
    private async Task<DialogResult> ShowCheckForUpdates()
    {
		try
		{
			var checkForUpdates = new CheckForUpdatesViewModel(_appUpdater);
            await DesktopServices.WindowDialogService.ShowDoWorkDialog(string.Empty, checkForUpdates, new DialogSize(875, 550));
            checkForUpdates.Dispose();
            return DialogResult.No;
        }
		catch (Exception ex)
		{
			GlobalServices.Logger.Error_UI(ex, nameof(ShowCheckForUpdates));
            return DialogResult.No;
        }
    }

    /// <summary>
    /// The two overloads differ only in whether the content is a view model object or plain text.
    /// Without an overlay dialog service both return No, and every caller treats that as declining.
    /// </summary>
    private async Task<DialogResult> ShowDialog(string title, string yesText, string? noText, string? cancelText, object content)
    {
        var promptDialogService = GetService<IOverlayDialogService>(OverlayScope.Default);
        if (promptDialogService != null)
            return await promptDialogService.ShowMessage(title, content, yesText, noText, cancelText);
        return DialogResult.No;
    }
    private async Task<DialogResult> ShowDialog(string title, string yesText, string? noText, string? cancelText, string message)
    {
        var promptDialogService = GetService<IOverlayDialogService>(OverlayScope.Default);
        if (promptDialogService != null)
            return await promptDialogService.ShowMessage(title, message, yesText, noText, cancelText);
        return DialogResult.No;
    }

    /// <summary>
    /// Stops the system overview only if ShowTimeSyncNanny started it, then drops the feedback
    /// subscription.
    /// </summary>
    public void Dispose()
    {
        LoginData.Dispose();
        if(_systemOverviewInitialized)
        {
            _simpleSystemOverviewViewModel.StopAsync();
        }
        _disposable.Dispose();
    }
}
