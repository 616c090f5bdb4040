/*
 * Avalonia user control whose constructor builds its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Settings;

public partial class SettingsAlgoDefaultsView : UserControl
{
	public SettingsAlgoDefaultsView()
	{
		// Loads the AXAML content; without this call the control stays empty.
		InitializeComponent();
	}
}
