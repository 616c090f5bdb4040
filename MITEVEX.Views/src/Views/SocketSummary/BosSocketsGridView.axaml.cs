/*
 * Avalonia user control with its visual content defined in markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.SocketSummary;

public partial class BosSocketsGridView : UserControl
{
    public BosSocketsGridView()
    {
        // Loads the matching .axaml markup into this control.
        InitializeComponent();
    }
}
