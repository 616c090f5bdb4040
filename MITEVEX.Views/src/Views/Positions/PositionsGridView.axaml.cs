/*
 * Avalonia user control for the positions grid; its constructor only runs component
 * initialization.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Positions;

public partial class PositionsGridView : UserControl
{
	public PositionsGridView()
	{
		this.InitializeComponent();
	}
}
