/*
 * Avalonia user-control code-behind whose constructor only loads the control's XAML-defined
 * layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MITEVEX.Views.Views.Orders;

public partial class CancelOrdersConfirmationView : UserControl
{
    public CancelOrdersConfirmationView()
    {
        InitializeComponent();
    }
}
