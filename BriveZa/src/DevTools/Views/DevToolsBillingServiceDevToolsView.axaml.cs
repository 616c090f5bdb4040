/*
 * Declares another Avalonia user control whose constructor does nothing but call
 * InitializeComponent, with no other behavior.
 */
using Avalonia.Controls;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace BriveZa.DevTools.Views
{
    public partial class DevToolsBillingServiceDevToolsView : UserControl
    {
        public DevToolsBillingServiceDevToolsView()
        {
            this.InitializeComponent();
        }
    }

}
