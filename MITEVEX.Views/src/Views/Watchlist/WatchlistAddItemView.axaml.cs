/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Watchlist;

public partial class WatchlistAddItemView : UserControl
{
    public WatchlistAddItemView()
    {
        InitializeComponent();
    }
}
