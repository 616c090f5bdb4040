/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.System
{
	public partial class GarbageCollectionMonitorView : UserControl
	{
		public GarbageCollectionMonitorView()
		{
			InitializeComponent();
		}
	}
}
