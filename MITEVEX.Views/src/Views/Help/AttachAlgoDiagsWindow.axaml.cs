/*
 * Avalonia user control code-behind whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Help {
	public partial class AttachAlgoDiagsView : UserControl {
		public AttachAlgoDiagsView() {
			InitializeComponent();
		}
	}
}
