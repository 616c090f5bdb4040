/*
 * Avalonia user control code-behind whose constructor only builds the visual tree from XAML.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Conditions;

public partial class TimeConditionParametersView : UserControl
{
    public TimeConditionParametersView()
    {
        InitializeComponent();
    }
}
