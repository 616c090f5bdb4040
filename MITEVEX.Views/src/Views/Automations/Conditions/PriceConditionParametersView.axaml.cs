/*
 * Avalonia user control whose constructor only loads its paired axaml layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Conditions;

public partial class PriceConditionParametersView : UserControl
{
    public PriceConditionParametersView()
    {
        InitializeComponent();
    }
}
