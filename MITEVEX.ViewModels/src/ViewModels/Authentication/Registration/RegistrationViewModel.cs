/*
 * Drives a step-by-step registration wizard. Each RegistrationStage has a page view model that is
 * built on first visit and cached, and CurrentPage is the page on screen. NavigateNext copies the
 * current page's input into the shared RegistrationDataViewModel, drops cached later pages when
 * their inputs change, and moves one stage on. On the final agreement stage it submits the
 * registration through IUserService instead. Leaving the wizard goes through RequestLogin, which
 * calls the callback and then clears all data and pages.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Registration
{
	public partial class RegistrationViewModel : ViewModelBase
	{
		private readonly IUserService _userService;
		private readonly IAppUpdater _appUpdater;
		/// <summary>
		/// Called when the wizard is left; its argument is true only after RegisterUser succeeded.
		/// </summary>
		private readonly Action<bool> _requestLogin;

		public RegistrationViewModel(IUserService userService, IAppUpdater appUpdater, Action<bool> requestLogin, IDeviceIdBuilder deviceIdBuilder)
		{
			_userService = userService;
			_appUpdater = appUpdater;
			_requestLogin = requestLogin;
			// RegistrationData must exist before the first page is built, because the
			// CreateAccount page takes it in its constructor.
			RegistrationData = new RegistrationDataViewModel(userService, appUpdater, deviceIdBuilder);
			CurrentPage = GetOrCreateRegistrationStageViewModel(RegistrationStage.CreateAccount);
		}

		public RegistrationDataViewModel RegistrationData { get; }
		public string? SuccessfullRegisteredEmail { get; private set; }

		[ObservableProperty]
		public partial IRegistrationStageViewModel CurrentPage { get; private set; }
		/// <summary>
		/// Navigation indexes this array by a stage's int value, so each value must equal its
		/// position (0, 1, 2, ...).
		/// </summary>
		private readonly RegistrationStage[] _stages = Enum.GetValues<RegistrationStage>();
		/// <summary>
		/// Cached pages keyed by stage, so moving back and forth keeps what the user entered;
		/// ResetPagesAfterCurrentStage and FullReset remove entries.
		/// </summary>
		private readonly Dictionary<RegistrationStage, IRegistrationStageViewModel> _registrationPages = [];

		[RelayCommand]
		private async Task NavigateNext()
		{
			try
			{
				// The last stage submits everything gathered earlier rather than advancing; both
				// success and failure end the wizard through RequestLogin.
				if (CurrentPage.Stage == RegistrationStage.UserServiceAgreement)
				{
					try
					{
						await _userService.RegisterUser(RegistrationData.TermsOfServiceVersion!.Id, RegistrationData.Email, RegistrationData.Name, RegistrationData.Surname, RegistrationData.AffiliateCode, RegistrationData.OTPType, RegistrationData.OTPKey, RegistrationData.CurrentDevice);
						SuccessfullRegisteredEmail = RegistrationData.Email;
					}
					catch (Exception ex)
					{
						await GlobalServices.Logger.Error(ex, nameof(NavigateNext));
						var manager = GetService<IOverlayDialogService>();
						if (manager is not null)
						{ await manager.ShowMessage("Registration unsuccessful", $"{ex.Message}\r\n\r\nPlease contact support", "OK"); }
						RequestLogin(false);
						return;
					}

					RequestLogin(true);
					return;
				}

				// Set when a value that later pages were built from changes. For example, a new
				// email means the cached VerifyEmail page, which sends its email when created,
				// must be rebuilt.
				var reset = false;
				switch (CurrentPage)
				{
					case CreateAccountViewModel createAccountVM:
						{
							// Stays on this page when the email fails validation.
							if (await createAccountVM.ValidateEmail() == false)
							{ return; }

							if (RegistrationData.Email != createAccountVM.Email)
							{
								RegistrationData.Email = createAccountVM.Email;
								reset = true;
							}

							if (RegistrationData.Name != createAccountVM.Name)
							{
								RegistrationData.Name = createAccountVM.Name;
								reset = true;
							}

							if (RegistrationData.Surname != createAccountVM.Surname)
							{
								RegistrationData.Surname = createAccountVM.Surname;
								reset = true;
							}

							// Copied without forcing later pages to be rebuilt.
							RegistrationData.AffiliateCode = createAccountVM.AffiliateCode;
							break;
						}
					// Matches SelectOTPProviderRegistrationViewModel through its base class; a new
					// OTP type drops the cached SetupOTP page, whose class depends on OTPType.
					case SelectOTPProviderViewModel selectOTPProvider:
						{
							if (RegistrationData.OTPType != selectOTPProvider.SelectedOTPProvider)
							{
								RegistrationData.OTPType = selectOTPProvider.SelectedOTPProvider;
								reset = true;
							}
							break;
						}
					case IOTPProvider otpProvider:
						{
							RegistrationData.OTPKey = otpProvider.OTPKey;
							break;
						}
				}

				if (reset)
				{ ResetPagesAfterCurrentStage(); }

				// Example: a page whose stage value is 1 moves to _stages[2].
				var newStage = _stages[(int)CurrentPage.Stage + 1];
				CurrentPage = GetOrCreateRegistrationStageViewModel(newStage);
			}
			catch (Exception ex)
			{
				// Errors here, such as NotImplementedException for an unsupported OTP type while
				// building the next page, are logged and CurrentPage stays unchanged.
				await GlobalServices.Logger.Error_UI(ex, nameof(NavigateNext));
			}
		}

		[RelayCommand]
		private void NavigatePrevious()
		{
			try
			{
				// Going back from the first stage leaves the wizard without completing
				// registration.
				if (CurrentPage.Stage == RegistrationStage.CreateAccount)
				{
					RequestLogin(false);
					return;
				}

				var newStage = _stages[(int)CurrentPage.Stage - 1];
				// The cached page is reused, so the earlier stage still shows its previous input.
				CurrentPage = GetOrCreateRegistrationStageViewModel(newStage);
			}
			catch (Exception ex)
			{ GlobalServices.Logger.Error_UI(ex, nameof(NavigatePrevious)); }
		}

		[RelayCommand]
		private void RequestLogin(bool registrationComplete)
		{
			try
			{
				_requestLogin(registrationComplete);
				// Runs after the callback, so the next visit starts at CreateAccount with empty
				// data; if the callback throws, the reset is skipped and the error is logged.
				FullReset();
			}
			catch (Exception ex)
			{
				GlobalServices.Logger.Error_UI(ex, nameof(RequestLogin));
			}
		}

		/// <summary>
		/// Returns the cached page for a stage, or builds and caches one. The SetupOTP page class
		/// is fixed by RegistrationData.OTPType at creation, and any other OTP type or stage throws
		/// NotImplementedException.
		/// </summary>
		private IRegistrationStageViewModel GetOrCreateRegistrationStageViewModel(RegistrationStage stage)
		{ if (!_registrationPages.TryGetValue(stage, out var vm))
								{
					vm = stage switch
					{
						RegistrationStage.CreateAccount => new CreateAccountViewModel(_userService, RegistrationData),
						RegistrationStage.VerifyEmail => new VerifyEmailViewModel(_userService, RegistrationData),
						RegistrationStage.SelectOTPProvider => new SelectOTPProviderRegistrationViewModel(),
						RegistrationStage.SetupOTP => RegistrationData.OTPType switch
						{
							OTPType.Authenticator => new SetupAuthenticatorRegistrationViewModel(RegistrationData.Email),
							OTPType.Yubikey => new SetupYubikeyRegistrationViewModel(_userService),
							_ => throw new NotImplementedException($"OTP Type: {RegistrationData.OTPType} is not supported yet")
						},
						RegistrationStage.UserServiceAgreement => new EndUserServicesAgreementRegistrationViewModel(),
						_ => throw new NotImplementedException($"Unknown registration stage type: {stage}"),
					};
										_registrationPages.Add(stage, vm);
				}
				return vm;
		}

		private void FullReset()
		{
			RegistrationData.Reset();
			// Clearing the cache first makes CreateAccount a new page bound to the reset data.
			_registrationPages.Clear();
			CurrentPage = GetOrCreateRegistrationStageViewModel(RegistrationStage.CreateAccount);
		}
		private void ResetPagesAfterCurrentStage()
		{
			foreach (var stage in _stages)
			{
				// Every stage with a larger enum value than the current one is dropped; earlier
				// pages stay.
				if (stage > CurrentPage.Stage)
				{ _registrationPages.Remove(stage); }
			}
		}
	}
}
