using global::Avalonia.Controls;

namespace BriveZa.DevTools.Views;

public partial class DevToolsSWExchangesView : UserControl
{
    /// <summary>
    /// DataContext must implement IDevToolsSWExchangesContext, which the compiled bindings assume.
    /// </summary>
    public DevToolsSWExchangesView()
    {
        InitializeComponent();
    }
}
