/*
 * Avalonia user control code-behind; its constructor just builds the layout from XAML.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Help {
	public partial class AttachLogsView : UserControl {
		public AttachLogsView() {
			InitializeComponent();
		}
	}
}
