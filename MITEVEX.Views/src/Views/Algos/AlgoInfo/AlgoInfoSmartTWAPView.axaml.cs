/*
 * Avalonia user control whose constructor builds its UI from paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Algos.AlgoInfo;

public partial class AlgoInfoSmartTWAPView : UserControl
{
    public AlgoInfoSmartTWAPView()
    {
        InitializeComponent();
    }
}
