/*
 * Code-behind for an Avalonia user control whose layout comes from XAML.
 */
using Avalonia.Controls;

namespace TEMImage.Features.LupusInversion.Presentation.Views;

public partial class InversionPropertiesView : UserControl
{
    public InversionPropertiesView()
    {
        // Builds the control tree from the paired XAML markup.
        this.InitializeComponent();
    }
}
