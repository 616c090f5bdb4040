/*
 * Avalonia user control code-behind whose constructor only loads its markup.
 */
using Avalonia.Controls;

namespace TEMImage.Features.Map.Presentation.Views;

public partial class MapToolbarView : UserControl
{
    public MapToolbarView()
    {
        // Builds the child controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
