/*
 * Adapts the OTP provider picker to the registration wizard; it reports the SelectOTPProvider
 * stage and allows moving on at once, since CanNavigateNext starts true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Registration
{
	public partial class SelectOTPProviderRegistrationViewModel : SelectOTPProviderViewModel, IRegistrationStageViewModel
	{
		[ObservableProperty]
		public partial bool CanNavigateNext { get; set; } = true;

		public RegistrationStage Stage => RegistrationStage.SelectOTPProvider;
	}
}
