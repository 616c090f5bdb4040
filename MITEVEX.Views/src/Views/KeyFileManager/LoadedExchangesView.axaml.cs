/*
 * Avalonia user control whose content is defined in its paired XAML markup.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Controls;

namespace MITEVEX.Views.Views.KeyFileManager;

public partial class LoadedExchangesView : UserControl {
    /// <summary>
    /// Passing loadXaml true makes construction also load that markup.
    /// </summary>
    public LoadedExchangesView() { InitializeComponent(loadXaml: true); }
}
