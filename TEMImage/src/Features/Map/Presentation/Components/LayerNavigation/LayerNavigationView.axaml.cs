/*
 * Code-behind for the layer navigation control; its constructor loads the matching XAML markup
 * into this instance.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TEMImage.Features.Map.Presentation.Components.LayerNavigation;

public partial class LayerNavigationView : UserControl
{
    public LayerNavigationView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
