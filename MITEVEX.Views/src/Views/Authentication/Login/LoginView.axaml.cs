/*
 * Code-behind for a user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.Views;
using MITEVEX.Core.Views.Behaviors;

namespace MITEVEX.Views.Views.Authentication.Login;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        // Builds the content from the paired XAML; named controls exist only after this call.
        InitializeComponent();
    }
}
