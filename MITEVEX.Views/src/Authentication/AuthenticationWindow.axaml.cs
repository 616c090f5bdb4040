/*
 * Code-behind for a custom window that does nothing beyond loading its markup in the constructor.
 */
using Avalonia;
using MITEVEX.Views.Views.Authentication;
using MITEVEX.Core.Views.Controls;

namespace MITEVEX.Views.Authentication
{
    /// <summary>
    /// Interaction logic for AuthenticationWindow.xaml
    /// </summary>
    public partial class AuthenticationWindow : CustomWindow
    {
        public AuthenticationWindow()
        {
            InitializeComponent();
        }
    }
}
