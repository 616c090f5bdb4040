/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DevTools
{
    public partial class DevToolsSideBarView : UserControl
    {
        public DevToolsSideBarView()
        {
            InitializeComponent();
        }
    }
}
