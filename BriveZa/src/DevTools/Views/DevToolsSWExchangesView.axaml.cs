using global::Avalonia.Controls;

namespace BriveZa.DevTools.Views;

public partial class DevToolsSWExchangesView : UserControl
{
    /// <summary>
    /// DataContext must be a DevToolsSWExchangesViewModel, which the compiled bindings assume.
    /// </summary>
    public DevToolsSWExchangesView()
    {
        InitializeComponent();
    }
}
