/*
 * Avalonia user control whose constructor only loads its AXAML-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Billing.PaymentViews;

public partial class ConfirmPaymentView : UserControl
{
    public ConfirmPaymentView()
    {
        InitializeComponent();
    }
}
