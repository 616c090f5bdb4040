/*
 * Code-behind for an Avalonia user control whose visual content is declared in its paired XAML
 * markup.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MITEVEX.Core.Views.Controls;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.Watchlist;
using MITEVEX.Views;

namespace MITEVEX.Views.Views.Watchlist;

public partial class AddWatchlistItemView : UserControl
{
    public AddWatchlistItemView()
    {
        // Loads the paired XAML; without this call the control shows nothing and any named child
        // fields stay null.
        InitializeComponent();
    }
}
