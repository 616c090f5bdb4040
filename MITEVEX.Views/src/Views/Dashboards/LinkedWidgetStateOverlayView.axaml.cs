/*
 * Avalonia user control whose content comes from its paired XAML, loaded at construction.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MITEVEX.ViewModels.ViewModels.Dashboards;

namespace MITEVEX.Views.Views.Dashboards;

public partial class LinkedWidgetStateOverlayView : UserControl
{
    public LinkedWidgetStateOverlayView()
    {
        // Without this load, the control shows no content.
        AvaloniaXamlLoader.Load(this);
    }
}
