/*
 * Code-behind for an Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager;

public partial class TaskManagerDashboardView : UserControl
{
    public TaskManagerDashboardView()
    {
        InitializeComponent();
    }
}
