/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Trading;

public partial class TradeParameterHeaderView : UserControl
{
    public TradeParameterHeaderView()
    {
        InitializeComponent();
    }
}
