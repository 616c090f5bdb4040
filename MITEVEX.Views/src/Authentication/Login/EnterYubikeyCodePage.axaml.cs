using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.ViewModels.ViewModels.Authentication.Login;

namespace MITEVEX.Views.Authentication.Login;

/// <summary>
/// Responsible for capturing the physical Yubikey touch event and updating the <see cref="EnterYubikeyCodeViewModel.OTPCode"/> property.
/// </summary>
public partial class EnterYubikeyCodePage:UserControl
{   
    /// <summary>
    /// Provides designer-time data context for the <see cref="EnterYubikeyCodePage"/>.
    /// This includes mock data for testing UI rendering in the Avalonia Designer.
    /// </summary>
    public new static readonly DesignData<EnterYubikeyCodeViewModel> DesignData;

    /// <summary>
    /// Type-safe static initialization to populate the DesignData field.
    /// </summary>
    static EnterYubikeyCodePage()
    {
        // The page and its view model share one design-time data object, so designer previews of
        // either match.
        DesignData = EnterYubikeyCodeViewModel.DesignData;
        // This is registered once for the type, so every instance tries to take initial focus
        // whenever its DataContext changes, including when it is cleared.
        DataContextProperty.Changed.AddClassHandler<EnterYubikeyCodePage>(static (view, _) => view.AcquireInitialFocus());
    }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="EnterYubikeyCodePage"/> class.
    /// </summary>
    public EnterYubikeyCodePage()
    {
        // The XAML controls exist once this returns, so later DataContext changes have something
        // to focus.
        InitializeComponent();
    }
}
