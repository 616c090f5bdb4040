/*
 * Avalonia user control whose constructor builds its markup-defined content through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Billing.PaymentViews;

public partial class MainPaymentView : UserControl
{

    public MainPaymentView()
    {
        InitializeComponent();
    }
}
