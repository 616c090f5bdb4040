/*
 * Avalonia user control whose constructor loads the layout defined in its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.SocketSummary;

public partial class BosSocketDetailView : UserControl
{
    public BosSocketDetailView()
    {
        InitializeComponent();
    }
}
