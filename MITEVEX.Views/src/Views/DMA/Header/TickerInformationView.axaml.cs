/*
 * Avalonia user control code-behind whose constructor only loads its markup-defined layout.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.DMA.Header;

public partial class TickerInformationView : UserControl
{
    public TickerInformationView()
    {
        // Builds the control's content; named children exist only after this call.
        InitializeComponent();
    }
}
