/*
 * Handles email verification during registration. Creating the page sends a verification email and
 * starts a 60-second countdown before another may be sent. Each change to VerificationCode starts
 * a server check of the code, and only the latest entry's result sets CanNavigateNext and the
 * feedback. A one-shot timer, re-armed each second, counts down and then enables resending;
 * Dispose releases it.
 */
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI.Binding;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Registration
{
	public partial class VerifyEmailViewModel : ViewModelBase, IRegistrationStageViewModel, IDisposable
	{
		private readonly Timer _emailTimer;
		private readonly IUserService _userService;
		private readonly RegistrationDataViewModel _registrationData;

		public VerifyEmailViewModel(IUserService userService, RegistrationDataViewModel registrationData)
		{
			_userService = userService;
			_registrationData = registrationData;

			// Every edit, including the initial placeholder, launches UpdateCodeIsValid; the
			// returned tasks are not awaited, so checks can overlap.
			this.WhenAnyValue(x => x.VerificationCode)
				.Select(x => UpdateCodeIsValid())
				.Subscribe();
			// Created unarmed; SendVerificationEmail starts it.
			_emailTimer = new Timer(EmailTimer_Tick);
			SendVerificationEmail();
		}

		public RegistrationStage Stage => RegistrationStage.VerifyEmail;
		public string Title => "Verify Email";

		[ObservableProperty]
		public partial int SecondsRemaining { get; set; } = 60;

		[ObservableProperty]
		public partial string VerificationCode { get; set; } = "_ _ _ _";

		[ObservableProperty]
		public partial bool CanResendEmail { get; set; }

		[ObservableProperty]
		public partial bool CanNavigateNext { get; set; }

		[ObservableProperty]
		public partial OperationFeedback AuthenticationFeedback { get; set; } = new OperationFeedback();

		private void EmailTimer_Tick(object? state)
		{
			// Once the code is accepted, resend is enabled at once and the timer is not re-armed.
			if (CanNavigateNext)
			{ CanResendEmail = true; }
			else
			{
				SecondsRemaining--;
				// Example: counting down from 60, the ticks that leave 59 down to 1 re-arm it; the
				// tick that reaches 0 enables resend instead.
				if (SecondsRemaining > 0)
				{ _emailTimer?.Change(1000, -1); }
				else
				{ CanResendEmail = true; }
			}
		}

		private async Task UpdateCodeIsValid()
		{
			var entered = VerificationCode;
			// Spaces are stripped before parsing, so "1 2 3 4" becomes 1234; the placeholder or
			// any non-number blocks Next without calling the service.
			if (!int.TryParse(entered.Replace(" ", ""), out var code))
			{
				CanNavigateNext = false;
				AuthenticationFeedback = new OperationFeedback();
				return;
			}
			bool isValid;
			try
			{ isValid = await _userService.ValidateVerificationEmail(code); }
			catch (Exception ex)
			{
				// Same staleness guard as below, so a failed old check does not overwrite a newer
				// entry's result.
				if (entered != VerificationCode)
				{ return; }
				CanNavigateNext = false;
				AuthenticationFeedback = new OperationFeedback { IsSuccessful = false, Message = ex.Message };
				return;
			}
			// A newer code was entered while this check ran; its own check decides the result.
			if (entered != VerificationCode)
			{ return; }
			CanNavigateNext = isValid;

			if (CanNavigateNext)
			{ AuthenticationFeedback = new OperationFeedback { IsSuccessful = true, Message = "Email Validated" }; }
			else
			{ AuthenticationFeedback = new OperationFeedback { IsSuccessful = false, Message = "Invalid Code" }; }
		}

		[RelayCommand]
		private async Task SendVerificationEmail()
		{
			// Restarting the countdown before sending keeps resend disabled for a fresh 60
			// seconds.
			SecondsRemaining = 60;
			CanResendEmail = false;
			_emailTimer?.Change(1000, -1);

			await _userService.SendVerificationEmail(_registrationData.Email, _registrationData.Name);
			// Checks the already entered code again once the new email has been sent.
			await UpdateCodeIsValid();
		}

		public void Dispose()
		{ _emailTimer?.Dispose(); }
	}
}
