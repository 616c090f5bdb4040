/*
 * Avalonia user control whose constructor only loads the layout declared in its paired XAML.
 */
using Avalonia.Controls;
using MITEVEX.Core.Views.Controls;

namespace MITEVEX.Views.Views.TaskManager;

public partial class TaskManagerMonitorView : UserControl
{
    public TaskManagerMonitorView()
    {
        InitializeComponent();
    }
}
