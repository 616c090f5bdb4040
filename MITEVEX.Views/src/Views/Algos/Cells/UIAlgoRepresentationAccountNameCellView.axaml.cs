/*
 * Avalonia user control code-behind; its constructor only loads the control's AXAML-defined
 * layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Cells;

public partial class UIAlgoRepresentationAccountNameCellView : UserControl
{
	public UIAlgoRepresentationAccountNameCellView()
	{
		InitializeComponent();
	}
}
