/*
 * Avalonia user control code-behind; the constructor only loads its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Billing.PaymentViews;

public partial class CreatePaymentView : UserControl
{
   
    public CreatePaymentView()
    {
        InitializeComponent();
    }
 }
