using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls.Templates;
using Avalonia.Layout;

namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyFields
{
	public class ZerionApiKeyFieldsView : UserControl
	{
		public ZerionApiKeyFieldsView()
		{
			InitializeComponent(true);
		}

		[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.12.0")]
		[ExcludeFromCodeCoverage]
		public void InitializeComponent(bool loadXaml = true)
		{
			if (loadXaml)
				AvaloniaXamlLoader.Load(this);
		}
	}
}
