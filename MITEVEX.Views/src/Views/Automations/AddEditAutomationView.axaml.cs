/*
 * Avalonia user control whose constructor builds its visual tree from XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Automations;

public partial class AddEditAutomationView : UserControl
{
  public AddEditAutomationView()
  {
    InitializeComponent();
  }
}
