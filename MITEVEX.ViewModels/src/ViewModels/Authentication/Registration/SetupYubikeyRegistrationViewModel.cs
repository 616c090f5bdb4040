/*
 * Adapts YubiKey setup to the registration wizard. ValidateYubikey sends the OTPKey held by the
 * base view model to IUserService. From the service's answer it sets CanNavigateNext and shows
 * "Valid" or "Invalid Code" feedback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Registration
{
	public partial class SetupYubikeyRegistrationViewModel : SetupYubikeyViewModel, IRegistrationStageViewModel
	{
		private readonly IUserService _userService;
		[ObservableProperty] public partial OperationFeedback YubikeyFeedback { get; protected set; }
		[ObservableProperty] public partial bool CanNavigateNext { get; set; }

		public SetupYubikeyRegistrationViewModel(IUserService userService)
		{
			_userService = userService;
			YubikeyFeedback = new OperationFeedback();
		}

		public RegistrationStage Stage => RegistrationStage.SetupOTP;

		[RelayCommand]
		private async Task ValidateYubikey()
		{
			// Clears the previous outcome first, so the failure flag and feedback reflect only
			// this attempt while the check runs.
			ValidationFailed = false;
			YubikeyFeedback = new OperationFeedback();
			// Next stays blocked until the service accepts the key.
			CanNavigateNext = await _userService.ValidateYubikeyOTP(OTPKey);

			if (CanNavigateNext)
			{ YubikeyFeedback = new OperationFeedback { IsSuccessful = true, Message = "Valid" }; }
			else
			{
				YubikeyFeedback = new OperationFeedback { Message = "Invalid Code" };
				ValidationFailed = true;
			}
		}
	}
}
