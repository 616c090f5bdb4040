/*
 * Code-behind for the registration user control, whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.Views.Behaviors;
using MITEVEX.Core.Views.Controls;

namespace MITEVEX.Views.Views.Authentication.Registration;

public partial class RegistrationView : UserControl
{
    public RegistrationView()
    {
        // Builds the markup's controls; without it the view would render empty.
        InitializeComponent();
    }
}
