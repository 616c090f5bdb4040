/*
 * Avalonia user control; its constructor does nothing beyond loading the markup layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Watchlist;

public partial class WatchlistWidgetView : UserControl
{
    public WatchlistWidgetView()
    {
        InitializeComponent();
    }
}
