/*
 * Adapts the inherited end-user agreement view model to the proceed-dialog contract: the dialog
 * can proceed only while the terms-of-service checkbox is ticked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.ViewModels.ViewModels.Authentication.Registration;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;



namespace MITEVEX.ViewModels.ViewModels.Authentication.Login
{
    using ReactiveUI;
    public partial class EndUserServicesAgreementDialogContentViewModel : EndUserServicesAgreementViewModel, ICanProceedDialog
    {
        public EndUserServicesAgreementDialogContentViewModel()  
        {
            // WhenAnyValue emits the current value and then each change, so CanProceed follows
            // TermsOfServiceAccepted from construction onward.
            this.WhenAnyValue(x => x.TermsOfServiceAccepted).BindTo(this, x => x.CanProceed);
        }

        [ObservableProperty] bool canProceed;
    }
}
