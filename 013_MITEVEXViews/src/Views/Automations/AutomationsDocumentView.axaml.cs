using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations;

/// <summary>
/// Its DataContext must expose Automations, which becomes the hosted list's DataContext.
/// </summary>
public class AutomationsDocumentView : UserControl
{
	public AutomationsDocumentView()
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
