using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations;

/// <summary>
/// The DataContext needs Name, State and Description; State also sets the text colour.
/// </summary>
public class AutomationNameBanner : UserControl
{
	public AutomationNameBanner() => InitializeComponent();

	public void InitializeComponent(bool loadXaml = true)
	{
		if (loadXaml)
		{
			global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
		}
	}
}
