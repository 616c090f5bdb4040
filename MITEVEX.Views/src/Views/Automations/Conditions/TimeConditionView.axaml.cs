/*
 * Code-behind for an Avalonia user control; its constructor only loads the paired XAML.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Conditions;

public partial class TimeConditionView : UserControl
{
    public TimeConditionView()
    {
        InitializeComponent();
    }
}
