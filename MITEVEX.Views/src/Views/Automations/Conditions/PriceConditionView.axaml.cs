/*
 * Code-behind for an Avalonia user control; the constructor only loads its XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Conditions;

public partial class PriceConditionView : UserControl
{
    public PriceConditionView()
    {
        InitializeComponent();
    }
}
