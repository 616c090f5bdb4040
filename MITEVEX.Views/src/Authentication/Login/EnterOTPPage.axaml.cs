using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.ViewModels.ViewModels.Authentication.Login;

namespace MITEVEX.Views.Authentication.Login;

/// <summary>
/// Manages the interactive elements and UI behavior of the verification code entry page. 
/// Responsible for acquiring initial keyboard focus when the ViewModel is attached so that 
/// the user can begin typing their code immediately.
/// </summary>
public partial class EnterOTPPage:UserControl
{   
    /// <summary>
    /// Provides designer-time data context for the <see cref="EnterOTPPage"/>.
    /// This includes mock data for testing UI rendering in the Avalonia Designer.
    /// </summary>
    public new static readonly DesignData<EnterOTPViewModel> DesignData;

    /// <summary>
    /// Type-safe static initialization to populate the DesignData field.
    /// </summary>
    static EnterOTPPage()
    {
        // The page and its view model share one design-time data object, so designer previews of
        // either show the same sample state.
        DesignData = EnterOTPViewModel.DesignData;
        // This is a class-wide handler registered once per type. Registering it per instance would
        // attach duplicates, and focus would be acquired repeatedly on every DataContext change.
        DataContextProperty.Changed.AddClassHandler<EnterOTPPage>(static (view, _) => view.AcquireInitialFocus());
    }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="EnterOTPPage"/> class.
    /// </summary>
    public EnterOTPPage()
    {
        // The code input is created here, before any DataContext change can trigger the focus
        // handler.
        InitializeComponent();
    }
}
