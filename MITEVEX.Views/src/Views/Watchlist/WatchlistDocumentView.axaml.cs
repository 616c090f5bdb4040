/*
 * Avalonia user control; constructing it just loads the layout from its markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Watchlist;

public partial class WatchlistDocumentView : UserControl
{
    public WatchlistDocumentView()
    {
        InitializeComponent();
    }
}
