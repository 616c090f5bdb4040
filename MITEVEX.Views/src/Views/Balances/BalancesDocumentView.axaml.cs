/*
 * Creates an Avalonia user control whose layout loads from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Balances;

public partial class BalancesDocumentView : UserControl
{
    public BalancesDocumentView()
    {
        InitializeComponent();
    }
}
