/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.BotsProto;

public partial class BotFatherProtoView : UserControl
{
    public BotFatherProtoView()
    {
        InitializeComponent();
    }
}
