using Avalonia.Controls;

namespace MITEVEX.Views.Views.Toasts
{
    /// <summary>
    /// Pill-style toast for trade place / close results. Compact layout with a
    /// side-coloured accent stripe on the left and the headline on the right.
    /// Sized by the Toaster's border; this view fills its slot.
    /// </summary>
    public partial class TradeFeedbackToastView : UserControl
    {
        public TradeFeedbackToastView()
        {
            // Loads the layout, whose compiled bindings expect a TradeFeedbackToastViewModel as
            // DataContext.
            InitializeComponent();
        }
    }
}
