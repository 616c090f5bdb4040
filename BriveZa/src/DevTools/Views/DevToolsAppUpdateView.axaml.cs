/*
 * Declares an Avalonia user control whose constructor does nothing but call InitializeComponent to
 * build its view.
 */
using Avalonia.Controls;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace BriveZa.DevTools.Views
{
    public partial class DevToolsAppUpdateView : UserControl
    {
        public DevToolsAppUpdateView()
        {
            this.InitializeComponent();
        }
    }

}
