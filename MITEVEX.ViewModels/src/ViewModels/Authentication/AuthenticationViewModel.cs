using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;


using MITEVEX.ViewModels.ViewModels.Authentication.Login;
using MITEVEX.ViewModels.ViewModels.Authentication.Registration;
using MITEVEX.ViewModels.ViewModels.TaskManager;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Authentication;
using ReactiveUI;

public partial class AuthenticationViewModel : ViewModelBase, IDisposable
{
	/// <summary>
	/// Both child screens are created once and kept, so switching views keeps what the user has
	/// entered.
	/// </summary>
	private readonly LoginViewModel _logInViewModel;
	private readonly RegistrationViewModel _registerViewModel;

	[ObservableProperty]
	public partial ViewModelBase CurrentView { get; private set; }

	[ObservableProperty]
	public partial Task WaitForInitialise { get; set; }

	public event Action AuthenticatedEvent;

	/// <summary>
	/// Forwards the registered email from the user registration workflow to allow automatic login after registration.
	/// </summary>
	public string SuccessfullRegisteredEmail =>
		_registerViewModel?.SuccessfullRegisteredEmail;


	/// <summary>
	/// Main authentication viewmodel to switch between the login and registration screens
	/// </summary>
	public AuthenticationViewModel(IUserService userService, ISystemService systemService, ICredentialsManager credentialsManager, IAppUpdater appUpdater, IDeviceIdBuilder deviceIdBuilder, OnlineMonitor onlineMonitor, SimpleSystemOverviewViewModel simpleSystemOverviewViewModel, bool allowLogInAsGuest = true)
	{
		//	Creates all child viewmodels for this use case (login, registration)
		_logInViewModel = new LoginViewModel(userService, systemService, appUpdater, credentialsManager, onlineMonitor, deviceIdBuilder, simpleSystemOverviewViewModel, allowLogInAsGuest, SwitchToRegsitration);
		// The switch methods are passed in as callbacks so each child screen can ask to show the
		// other.
		_registerViewModel = new RegistrationViewModel(userService, appUpdater, SwitchToLogin, deviceIdBuilder);

		_logInViewModel.LoginSuccessEvent += _logInViewModel_LoginSuccessEvent;

		// WhenAnyValue also sends the current value, so the login screen gets the initial task as
		// well as later changes.
		this.WhenAnyValue(x => x.WaitForInitialise)
			.BindTo(this, x => x._logInViewModel.WaitForInitialise);

		// The login screen is shown first.
		CurrentView = _logInViewModel;
	}

	private void _logInViewModel_LoginSuccessEvent()
	{
		AuthenticatedEvent?.Invoke();
	}

	/// <summary>
	/// Used to switch to display the registration form
	/// </summary>
	public void SwitchToRegsitration()
	{
		try
		{
			CurrentView = _registerViewModel;
		}
		catch (Exception ex)
		{
			// Errors are logged but not rethrown, so a failed switch leaves the current view in
			// place.
			GlobalServices.Logger.Error_UI(ex, nameof(SwitchToRegsitration));
		}
	}


	/// <summary>
	/// Used to switch to display the login form
	/// </summary>
	public void SwitchToLogin(bool registrationComplete)
	{
		try
		{
			if (registrationComplete)
			{
				// After a completed registration, the new email is copied into the login form so
				// the user does not have to type it again.
				_logInViewModel.LoginData.Email = _registerViewModel.RegistrationData.Email;
			}

			_logInViewModel.UpdateFeedback();
			CurrentView = _logInViewModel;
		}
		catch (Exception ex)
		{
			GlobalServices.Logger.Error_UI(ex, nameof(SwitchToLogin));
		}
	}

	public virtual void Dispose()
	{
		// Unsubscribe before disposing so the disposed login screen no longer raises
		// AuthenticatedEvent.
		_logInViewModel?.LoginSuccessEvent -= _logInViewModel_LoginSuccessEvent;

		_logInViewModel?.Dispose();
	}
}
