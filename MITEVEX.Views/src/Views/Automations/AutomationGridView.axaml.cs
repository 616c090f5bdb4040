/*
 * Avalonia user control whose constructor only loads its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations;

public partial class AutomationGridView : UserControl
{
	public AutomationGridView()
	=>
	InitializeComponent();
}
