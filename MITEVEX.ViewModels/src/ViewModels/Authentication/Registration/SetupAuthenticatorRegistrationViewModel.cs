/*
 * Adapts authenticator setup to the registration wizard, passing the email to the base setup. It
 * mirrors the base's IsCodeValid into CanNavigateNext, so Next opens only once a valid code is
 * reported.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI.Binding;
using MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Registration
{
	public partial class SetupAuthenticatorRegistrationViewModel : SetupAuthenticatorViewModel, IRegistrationStageViewModel
	{
		[ObservableProperty]
		public partial bool CanNavigateNext { get; set; }

		public RegistrationStage Stage => RegistrationStage.SetupOTP;

		public SetupAuthenticatorRegistrationViewModel(string email) : base(email)
		{
			this.WhenAnyValue(x => x.IsCodeValid)
				.BindTo(this, x => x.CanNavigateNext);
		}
	}
}
