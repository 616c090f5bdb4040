/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.BotsProto;

public partial class SpreadOrderbookView : UserControl
{
    public SpreadOrderbookView()
    {
        // Named controls from the markup exist only after this call.
        this.InitializeComponent();
    }
}
