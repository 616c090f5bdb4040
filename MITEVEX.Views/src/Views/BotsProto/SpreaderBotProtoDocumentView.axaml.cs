/*
 * Avalonia user control code-behind whose constructor only loads the markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.BotsProto;

public partial class SpreaderBotProtoDocumentView : UserControl
{
    public SpreaderBotProtoDocumentView()
    {
        InitializeComponent();
    }
}
