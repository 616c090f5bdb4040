using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.ViewModels.ViewModels.Authentication.Registration;

namespace MITEVEX.Views.Authentication.Registration;

/// <summary>
/// The UI page used during registration to guide the user through the configuration of their physical Yubikey OTP. 
/// This component captures the touch of the key to read the unique hardware **Yubikey OTP Key** for secure account linking.
/// </summary>
public partial class SetupYubikeyRegistrationPage:UserControl
{
    /// <summary>
    /// Provides designer-time data context for the <see cref="SetupYubikeyRegistrationPage"/>.
    /// This includes mock data for testing UI rendering in the Avalonia Designer.
    /// </summary>
    public new static readonly DesignData<SetupYubikeyRegistrationViewModel> DesignData;

    /// <summary>
    /// Type-safe static initialization to populate the DesignData field.
    /// </summary>
    static SetupYubikeyRegistrationPage()
    {
        // The page and its view model share one design-time data object for designer previews.
        DesignData = SetupYubikeyRegistrationViewModel.DesignData;
        // This is registered once per type, so focus is requested on each DataContext change of
        // any instance.
        DataContextProperty.Changed.AddClassHandler<SetupYubikeyRegistrationPage>(static (view, _) => view.AcquireInitialFocus());
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SetupYubikeyRegistrationPage"/> class.
    /// </summary>
    public SetupYubikeyRegistrationPage() =>
        InitializeComponent();
}
