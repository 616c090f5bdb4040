/*
 * Creates the filter flyout control and loads its markup when constructed.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.FilterFlyout
{
    public partial class FilterFlyoutView : UserControl
    {
        public FilterFlyoutView()
        {
            // Passing true makes the generated initializer load this control's XAML.
            InitializeComponent(true);
        }
    }
}
