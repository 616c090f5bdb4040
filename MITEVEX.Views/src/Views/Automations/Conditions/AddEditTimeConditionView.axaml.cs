/*
 * Avalonia user control that loads its AXAML-defined layout on construction.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Conditions;

public partial class AddEditTimeConditionView : UserControl
{
    public AddEditTimeConditionView()
    {
        // Builds the controls declared in the paired markup.
        InitializeComponent();
    }
}
