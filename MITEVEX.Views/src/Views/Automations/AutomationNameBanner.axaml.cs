/*
 * User control that, when constructed, only loads its XAML-defined content.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations;

public partial class AutomationNameBanner : UserControl
{
	public AutomationNameBanner() => InitializeComponent();
}
