using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Conditions;

public partial class AddEditConditionView : UserControl
{
    public AddEditConditionView()
    {
        // Loads the XAML content; the view stays empty without this call.
        InitializeComponent();
    }
}
