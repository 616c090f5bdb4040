/*
 * Wraps the services agreement as a registration stage: CanNavigateNext follows
 * TermsOfServiceAccepted through a reactive binding, and the next button reads "Submit" instead of
 * the interface's default "Next".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI.Binding.Generated.Interceptors;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Registration;
using ReactiveUI;

public partial class EndUserServicesAgreementRegistrationViewModel : EndUserServicesAgreementViewModel, IRegistrationStageViewModel
{
    public RegistrationStage Stage => RegistrationStage.UserServiceAgreement;

    [ObservableProperty]
    private bool _canNavigateNext;

    public string NavigateNextText => "Submit";

    public EndUserServicesAgreementRegistrationViewModel()
    {
        this.WhenAnyValue(x => x.TermsOfServiceAccepted).BindTo(this, x=>x.CanNavigateNext);
    }
}
