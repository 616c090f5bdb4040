/*
 * Avalonia user control code-behind whose constructor only loads its paired XAML.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.BotsProto;

public partial class BotOrdersView : UserControl
{
    public BotOrdersView()
    {
        InitializeComponent();
    }
}
