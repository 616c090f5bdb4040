/*
 * Avalonia user control whose constructor loads the layout defined in its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.System
{
    public partial class MemoryUsageView : UserControl
    {
        public MemoryUsageView()
        {
            InitializeComponent();
        }
    }
}
