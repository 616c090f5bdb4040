/*
 * Avalonia user control that loads its markup and asks for the context menu to be registered
 * before first use.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TEMImage.Features.Model1dWindow.Presentation.Infrastructure;

namespace TEMImage.Features.Model1dWindow.Presentation.Views;

public partial class Model1dWindowView : UserControl
{
    public Model1dWindowView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The runtime runs this once, before the first instance constructor calls InitializeComponent.
    /// </summary>
    static Model1dWindowView()
    {
        Model1dWindowContextMenu.EnsureRegistered();
    }
}
