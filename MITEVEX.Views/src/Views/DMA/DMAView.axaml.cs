/*
 * Code-behind for a user control whose layout is built by the Avalonia XAML loader when the
 * control is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactivity;
using MITEVEX.Core.Views.Behaviors;
using MITEVEX.Core.Views.Controls;
using MITEVEX.Core.Views.Views.Dashboards;

namespace MITEVEX.Views.Views.DMA;

public partial class DMAView : UserControl
{
    public DMAView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
