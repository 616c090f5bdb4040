/*
 * Avalonia user control for the positions document, whose constructor only runs component
 * initialization.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Positions;

public partial class PositionsDocumentView : UserControl
{
	public PositionsDocumentView()
	{
		this.InitializeComponent();
	}
}
