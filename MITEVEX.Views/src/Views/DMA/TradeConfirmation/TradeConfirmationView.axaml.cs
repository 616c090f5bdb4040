/*
 * Code-behind for an Avalonia user control whose layout lives in its XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeConfirmation;

public partial class TradeConfirmationView : UserControl
{
    public TradeConfirmationView()
    {
        // Loads the XAML layout; child controls don't exist until this runs.
        InitializeComponent();
    }
}
