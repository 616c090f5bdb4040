/*
 * Avalonia user control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Billing;

public partial class BillingView : UserControl
{
    //Constructor
    public BillingView()
    {
        this.InitializeComponent();
    }
}
