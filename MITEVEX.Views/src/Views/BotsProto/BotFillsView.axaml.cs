/*
 * Avalonia user control code-behind; the constructor just loads the paired XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.BotsProto;

public partial class BotFillsView : UserControl
{
    public BotFillsView()
    {
        InitializeComponent();
    }
}
