/*
 * Avalonia user control whose constructor only loads its XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Positions;

public partial class PercentageOfPositionToCloseView : UserControl
{
    public PercentageOfPositionToCloseView()
    {
        // Without this call the control's markup content never loads.
        InitializeComponent();
    }
}
