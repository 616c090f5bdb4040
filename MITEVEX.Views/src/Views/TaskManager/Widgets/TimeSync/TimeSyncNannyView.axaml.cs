/*
 * Avalonia user control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.TimeSync
{
	public partial class TimeSyncNannyView : UserControl
	{
		public TimeSyncNannyView()
		{
			// Named child controls exist only after this call.
			InitializeComponent();
		}
	}
}
