/*
 * Avalonia user control whose code-behind only loads its markup-defined layout.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.User
{
    public partial class UserFlyoutView : UserControl
    {
        public UserFlyoutView()
        {
            // Loads the controls declared in the paired markup file.
            InitializeComponent();
        }
    }
}
