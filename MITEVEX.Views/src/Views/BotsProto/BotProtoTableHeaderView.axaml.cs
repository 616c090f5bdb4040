/*
 * Avalonia user control code-behind; construction just loads the paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.BotsProto;

public partial class BotProtoTableHeaderView : UserControl
{
    public BotProtoTableHeaderView()
    {
        InitializeComponent();
    }
}
