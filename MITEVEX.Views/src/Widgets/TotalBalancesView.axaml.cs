/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Widgets;

public partial class TotalBalancesView : UserControl
{
    public TotalBalancesView()
    {
        // Builds the controls declared in the matching XAML file.
        InitializeComponent();
    }
}
