/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views;

public partial class DevToolsCandlesView : UserControl
{
	public DevToolsCandlesView()
	{
		// Builds the child controls from markup; without it the view stays empty.
		this.InitializeComponent();
	}
}
