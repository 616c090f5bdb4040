/*
 * Avalonia user control code-behind; its constructor builds the control from its paired XAML
 * markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager;

public partial class TaskManagerMonitorItemView : UserControl
{
	public TaskManagerMonitorItemView()
	{
		InitializeComponent();
	}
}
