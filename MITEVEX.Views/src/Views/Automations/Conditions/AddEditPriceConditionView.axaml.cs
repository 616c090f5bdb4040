/*
 * Avalonia user control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Conditions;

public partial class AddEditPriceConditionView : UserControl
{
    public AddEditPriceConditionView()
    {
        // Without this call the control's XAML-defined content is never built.
        InitializeComponent();
    }
}
