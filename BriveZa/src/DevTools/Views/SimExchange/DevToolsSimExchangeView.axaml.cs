/*
 * Avalonia user control whose content is loaded from its paired XAML markup.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.SimExchange {

    public partial class DevToolsSimExchangeView : UserControl
    {
        public DevToolsSimExchangeView()
        {
            InitializeComponent(true);
        }
    }
}
