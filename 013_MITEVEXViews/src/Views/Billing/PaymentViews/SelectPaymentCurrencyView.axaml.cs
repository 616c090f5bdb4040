using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Billing.PaymentViews;

public class SelectPaymentCurrencyView : UserControl
{
    public SelectPaymentCurrencyView()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Passing false skips loading the markup, leaving the control empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
