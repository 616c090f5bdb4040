/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Billing.PaymentViews;
public partial class DepositTransactionView : UserControl
{
    public DepositTransactionView()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
