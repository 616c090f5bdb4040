using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Xaml.Interactions.Custom;
using LoadingIndicators.Avalonia;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.Authentication;
using MITEVEX.ViewModels.ViewModels.Authentication.Registration;

namespace MITEVEX.Views.Authentication.Registration;

/// <summary>
/// The main container for the multi-step registration process. It handles the display and transition between 
/// <see cref="EndUserServicesAgreementPage"/>, <see cref="CreateAccountPage"/>, <see cref="VerifyEmailPage"/>, and <see cref="SetupYubikeyRegistrationPage"/>.
/// </summary>
public partial class RegistrationPage: UserControl
{   
    /// <summary>
    /// Provides designer-time data context for the <see cref="RegistrationPage"/>.
    /// This includes mock data for testing UI rendering in the Avalonia Designer.
    /// </summary>
    public new static readonly DesignData<RegistrationViewModel> DesignData;
    
    /// <summary>
    /// Maps a <see cref="RegistrationStage"/> to its corresponding <see cref="UserControl"/> page.
    /// This allows for reusable transitions/animations based on the registration progress.
    /// </summary>
    /// <param name="RegistrationStage">The specific step in the registration flow (e.g., Terms, Account, Verification).</param>
    /// <param name="UserControl">The UI component responsible for rendering that specific step.</param>
    public sealed record RegistrationStageControl(RegistrationStage RegistrationStage, UserControl UserControl)
    {
        /// <summary>
        /// Determines equality based on the underlying <see cref="UserControl"/> and relations to <see cref="RegistrationStage"/>.
        /// </summary>
        /// <param name="other">The other instance to compare against.</param>
        /// <returns>True if the instances represent the same Stage and Control pairing; otherwise, false.</returns>
        public bool Equals(RegistrationStageControl? other) =>
            UserControl.Equals(other?.UserControl) &&
            RegistrationStage.Equals(other.RegistrationStage);
    }

    /// <summary>
    /// There is one page per stage, built for each RegistrationPage. The order
    /// matters, because the constructor shows element 0 first.
    /// </summary>
    readonly RegistrationStageControl[] _registrationStageControls;

    /// <summary>
    /// Type-safe static initialization to populate the DesignData field.
    /// </summary>
    static RegistrationPage()
    {
        // The designer data is published once per type.
        DesignData = RegistrationViewModel.DesignData;
        // This is registered once per type, so each instance seeks initial focus whenever its
        // DataContext changes.
        DataContextProperty.Changed.AddClassHandler<RegistrationPage>(static (view, _) => view.AcquireInitialFocus());
    }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="RegistrationPage"/> class.
    /// </summary>
    public RegistrationPage()
    {
        // The agreement page must stay first, since it is the page a new RegistrationPage starts
        // on. Each page starts with its design-time view model as DataContext and a uniform margin
        // of 5.
        _registrationStageControls = [
            new(RegistrationStage.EndUserServicesAgreement, new EndUserServicesAgreementPage{DataContext = EndUserServicesAgreementViewModel.DesignData, Margin=5}),
            new(RegistrationStage.CreateAccount, new CreateAccountPage{DataContext=CreateAccountViewModel.DesignData, Margin=5}),
            new(RegistrationStage.VerifyEmail, new VerifyEmailPage{DataContext=VerifyEmailViewModel.DesignData, Margin=5}),
            new(RegistrationStage.SetupYubikey, new SetupYubikeyRegistrationPage{DataContext = SetupYubikeyRegistrationViewModel.DesignData, Margin=5})
        ];
        // TransitioningContentControl must exist before its child can be set on the next line.
        InitializeComponent();
        // Every new RegistrationPage starts at the agreement step, whatever stage its view model
        // is in.
        TransitioningContentControl.Child = _registrationStageControls[0].UserControl;
    }
}
