/*
 * Avalonia user control code-behind; constructing it builds the controls declared in its XAML.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager;

public partial class TaskManagerHeaderView : UserControl
{
    public TaskManagerHeaderView()
    {
        InitializeComponent();
    }
}
