/*
 * Avalonia user control that only loads its markup layout when constructed.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Watchlist;

public partial class WatchlistGridView : UserControl
{
    public WatchlistGridView()
    {
        InitializeComponent();
    }
}
