/*
 * Avalonia user control code-behind; the constructor only loads the XAML-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Authentication.Registration
{
    public partial class CreateAccountView : UserControl
    {
        public CreateAccountView()
        {
            InitializeComponent();
        }
    }
}
