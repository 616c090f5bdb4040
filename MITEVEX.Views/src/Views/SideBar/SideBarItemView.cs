/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.SideBar;

	public partial class SideBarItemView : UserControl
	{
		public SideBarItemView()
		{
			// Builds the XAML content; controls exist only after this call.
			InitializeComponent(true);
		}
	}
