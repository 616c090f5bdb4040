using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.ViewModels.ViewModels.Authentication.Login;

namespace MITEVEX.Views.Authentication.Login;

/// <summary>
/// Represents the UI component of the application responsible for handling email input during user login.
/// Provides designer preview functionality through the <see cref="DesignData"/> property.
/// </summary>
public partial class EnterEmailPage:UserControl
{   
    /// <summary>
    /// Provides designer-time data context for the <see cref="EnterEmailPage"/>.
    /// This includes mock data for testing UI rendering in the Avalonia Designer.
    /// </summary>
    public new static readonly DesignData<EnterEmailViewModel> DesignData;

    /// <summary>
    /// Type-safe static initialization to populate the DesignData field.
    /// </summary>
    static EnterEmailPage()
    {
        // The page and its view model hand out the same design-time data object, so a designer
        // preview of either one shows the same sample state.
        DesignData = EnterEmailViewModel.DesignData;
        
        // This is registered once for the type in the static constructor, so it applies to every
        // instance. It runs on each DataContext change, including a reset to null.
        DataContextProperty.Changed.AddClassHandler<EnterEmailPage>(
            static (view, _) => view.AcquireInitialFocus());
    }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="EnterEmailPage"/> class.
    /// </summary>
    public EnterEmailPage()
    {
        // Builds the XAML tree that the focus handler searches. The DataContext can only change
        // after this, so the controls to focus already exist.
        InitializeComponent();
    }
}
