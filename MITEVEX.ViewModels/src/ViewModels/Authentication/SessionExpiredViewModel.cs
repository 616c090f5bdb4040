/*
 * Lets a user whose session has ended sign in again with a one-time code, or close the app. The
 * nested login routine is handed to an EnterOTPViewModel as its callback. On success it stores the
 * signed-in user and cancels the token source the caller passed in. On failure it only sets failed
 * feedback and logs the error.
 */
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;

using ReactiveUI;

using MITEVEX.ViewModels.ViewModels.Authentication.Login;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Authentication;

public partial class SessionExpiredViewModel : ViewModelBase
{
	private readonly CancellationTokenSource _cts;

	[ObservableProperty]
	public partial OperationFeedback LoginFeedback { get; private set; } = new();

	public EnterOTPViewModel EnterOTPViewModel { get; }

	public ICommand CloseAppCommand => ReactiveCommand.Create(() =>
		   {
			   PlatformServices.ApplicationLifetime.TryShutdown();
		   });

	public SessionExpiredViewModel(LoginDataViewModel loginData, IUserService userService, IDeviceIdBuilder deviceIdBuilder, ICredentialsManager creds, CancellationTokenSource cts)
	{
		_cts = cts;

		// Both precondition checks throw, so the catch below turns them into the same failed
		// feedback as a rejected login.
		async Task sendCommand(string otp)
		{
			try
			{
				if (loginData.DeviceComponents is null)
					throw new Exception("Device components not set");

				if (string.IsNullOrWhiteSpace(loginData.Email))
					throw new Exception("Email not set");

				var device = deviceIdBuilder.GetCurrentDevice(loginData.DeviceComponents);

				LoginResponse loginResponse = null;
				// Guest emails log in without a code. For other users a blank code leaves the
				// response null, which the next check treats as a failed login.
				if (loginData.Email.IsEmailGuestUser())
				{
					loginResponse = await userService.LoginAsGuest(device);
				}
				else if (!string.IsNullOrWhiteSpace(otp))
				{
					loginResponse = await userService.Login(loginData.Email, otp, device);
				}

				if (loginResponse?.User is null)
					throw new Exception("Unable to login");

				LoginFeedback = new OperationFeedback
				{
					IsSuccessful = true,
					Message = $"Success",
				};

				creds.SetSignedInUser(loginResponse.User);
				// The user is stored before the token is cancelled, so the credentials are already
				// set when cancellation is observed.
				await cts.CancelAsync();
			}
			catch (Exception ex)
			{
				LoginFeedback = new OperationFeedback
				{
					IsSuccessful = false,
					Message = $"Authentication failed",
				};

				await GlobalServices.Logger.Error(ex, ".ctor");
			}
		}

		// The callback captures loginData, the services and cts from this constructor rather than
		// storing them in fields.
		EnterOTPViewModel = new EnterOTPViewModel(loginData, sendCommand, null);
	}
}
