/*
 * Avalonia control whose constructor loads its XAML markup and adds nothing else.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations;

public partial class AutomationsDocumentView : UserControl
{
	public AutomationsDocumentView()
	=>
	InitializeComponent();
}
