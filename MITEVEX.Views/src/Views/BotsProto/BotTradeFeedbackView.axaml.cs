/*
 * Avalonia user control code-behind whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.BotsProto;

public partial class BotTradeFeedbackView : UserControl
{
    public BotTradeFeedbackView()
    {
        InitializeComponent();
    }
}
