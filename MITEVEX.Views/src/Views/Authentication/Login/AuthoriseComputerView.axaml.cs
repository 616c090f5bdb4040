/*
 * Avalonia user control that only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Authentication.Login;

public partial class AuthoriseComputerView : UserControl
{
    public AuthoriseComputerView()
    {
        // Builds the controls declared in the paired markup.
        InitializeComponent();
    }
}
