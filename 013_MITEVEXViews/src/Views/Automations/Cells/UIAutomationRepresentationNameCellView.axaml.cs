using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using MITEVEX.Views.Views.Automations.Converters;
using VirtualGrid.Common;

namespace MITEVEX.Views.Views.Automations.Cells;

/// <summary>
/// The markup reads Value.LoadState, Value.State and Value.StateUpdatedAt from the data context.
/// </summary>
public class UIAutomationRepresentationNameCellView : UserControl
{
    public UIAutomationRepresentationNameCellView()
    {
        // Loads the markup, which holds all content and bindings; without this call the cell stays
        // empty.
        InitializeComponent();
    }

	/// <summary>For Avalonia.CodeGenerator internal use only.</summary>
	[global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.12.0")]
	[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public void InitializeComponent(bool loadXaml = true)
	{
		if (loadXaml)
		{
			global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
		}
	}
}
