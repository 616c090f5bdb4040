using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.VisualTree;
using MITEVEX.ViewModels.ViewModels.Authentication;
using MITEVEX.ViewModels.ViewModels.Authentication.Login;

namespace MITEVEX.Views.Authentication.Login;

/// <summary>
/// Represents the UI component of the application responsible for handling user login.
/// Provides designer preview functionality through the <see cref="DesignData"/> property.
/// Subscribes to changes in the ViewModel to update the displayed login stage page.
/// </summary>
public partial class LoginPage:UserControl
{   
    /// <summary>
    /// Provides designer-time data context for the <see cref="LoginPage"/>.
    /// This includes mock data for testing UI rendering in the Avalonia Designer.
    /// </summary>
    public new static readonly DesignData<LoginViewModel> DesignData;

    /// <summary>
    /// Type-safe static initialization to populate the DesignData field.
    /// </summary>
    static LoginPage()
    {
        // The page and its view model share one design-time data object for designer previews.
        DesignData = LoginViewModel.DesignData;
        
        // Focus is not moved here. Each DataContext change attaches a ChildChanged handler. On
        // each child swap, that handler focuses the first visible, focusable visual descendant in
        // tree order that does not already contain keyboard focus. If no control matches, focus
        // stays where it is.
        DataContextProperty.Changed.AddClassHandler<LoginPage>((login, _) => login.AcquireContentFocus());
    }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="LoginPage"/> class.
    /// </summary>
    public LoginPage()
    {
        // ContentControl is created here, and the ChildChanged subscription made on DataContext
        // change depends on it.
        InitializeComponent();
    }
    
    /// <summary>
    /// Directs keyboard focus to the primary interactive element of the current sub-page. 
    /// This is the active page's first focusable input field or action button.
    /// </summary>
    void AcquireContentFocus() => 
        ContentControl.ChildChanged += (_, _) => (ContentControl.GetVisualDescendants().FirstOrDefault(v=>v is Control {IsKeyboardFocusWithin: false, Focusable: true, IsVisible: true}) as Control)?.SetFocus();
}
