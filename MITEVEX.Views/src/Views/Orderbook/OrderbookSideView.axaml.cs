/*
 * Avalonia user control whose constructor only loads the layout declared in its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using MITEVEX.Views.Views.Orderbook.Behaviors;

namespace MITEVEX.Views.Views.Orderbook;


public partial class OrderbookSideView : UserControl
{
    public OrderbookSideView()
    {
        // Builds the markup-declared controls; named elements stay unset until this runs.
        InitializeComponent();
    }
} 
