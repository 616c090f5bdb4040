/*
 * Avalonia user control code-behind that only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Billing;

public partial class BillingDepositsGridView : UserControl
{
    public BillingDepositsGridView()
    {
        // Builds the controls declared in the markup.
        InitializeComponent();
    }
}
