using Avalonia.Controls;
using MITEVEX.ViewModels.ViewModels.Billing.PaymentVMs;
using MITEVEX.Views.Views.Billing.BillingViews;

namespace MITEVEX.Views.Views.Billing.PaymentViews;

public partial class CreatePaymentView : UserControl
{
   
    public CreatePaymentView()
    {
        // Loads the XAML, whose compiled bindings expect a CreatePaymentViewModel DataContext.
        InitializeComponent();
    }
 }
