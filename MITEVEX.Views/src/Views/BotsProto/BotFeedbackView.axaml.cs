/*
 * Avalonia user control code-behind whose constructor only loads its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.BotsProto;

public partial class BotFeedbackView : UserControl
{
    public BotFeedbackView()
    {
        InitializeComponent();
    }
}
