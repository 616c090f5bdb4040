/*
 * Avalonia user control whose constructor only loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views
{
    public partial class DevToolsLoggingView : UserControl
    {
        public DevToolsLoggingView()
        {
            InitializeComponent();
        }
    }
}
