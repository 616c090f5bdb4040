namespace MITEVEX.Views.Views.Automations;

using Avalonia.Controls;

///  <summary>
///  The automations view.
///  </summary>
public partial class AutomationsView : UserControl
{
    public AutomationsView()
    {
        // Loads the paired AXAML layout; without it the control shows nothing.
        this.InitializeComponent();
    }
}
