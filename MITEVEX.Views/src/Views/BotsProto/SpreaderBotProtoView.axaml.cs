/*
 * Avalonia user control whose constructor loads its XAML layout through InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.BotsProto;

public partial class SpreaderBotProtoView : UserControl
{
    public SpreaderBotProtoView()
    {
        InitializeComponent();
    }
}
