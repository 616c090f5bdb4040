using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations;

/// <summary>
/// Shows the DataContext's Grid and passes the DataContext itself to the file-dialog behavior.
/// </summary>
public class AutomationGridView : UserControl
{
	public AutomationGridView()
	=>
	InitializeComponent();

	public void InitializeComponent(bool loadXaml = true)
	{
		if (loadXaml)
		{
			global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
		}
	}
}
