/*
 * Avalonia user control whose layout and child controls come from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Billing.PaymentViews;

public partial class SelectPaymentCurrencyView : UserControl
{
    public SelectPaymentCurrencyView()
    {
        InitializeComponent();
    }
}
