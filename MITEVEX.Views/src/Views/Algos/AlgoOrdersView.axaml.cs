/*
 * Avalonia user control code-behind whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos;

public partial class AlgoOrdersView : UserControl
{
    public AlgoOrdersView()
    {
        InitializeComponent();
    }
}
