using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.ViewModels.ViewModels.Authentication.Registration;

namespace MITEVEX.Views.Authentication.Registration;

/// <summary>
/// Represents the user interface for capturing basic account information during the registration process.
/// Directs initial keyboard focus to the primary input field to facilitate efficient data entry.
/// </summary>
public partial class CreateAccountPage : UserControl
{
    /// <summary>
    /// Provides designer-time data context to populate the view within the Avalonia visual editor. 
    /// This allows for UI layout refinement and styling previews without executing the application logic.
    /// </summary>
    public new static readonly DesignData<CreateAccountViewModel> DesignData;

    /// <summary>
    /// Type-safe static initialization to populate the DesignData field.
    /// </summary>
    static CreateAccountPage()
    {
        // The page and its view model share one design-time data object for designer previews.
        DesignData = CreateAccountViewModel.DesignData;
        // This is registered once per type, so every instance moves focus to its first input
        // whenever its DataContext changes.
        DataContextProperty.Changed.AddClassHandler<CreateAccountPage>(static (view, _) => view.AcquireInitialFocus());
    }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="CreateAccountPage"/> class.
    /// </summary>
    public CreateAccountPage()
    {
        // The input fields must exist before a DataContext change asks for initial focus.
        InitializeComponent();
    }
}
