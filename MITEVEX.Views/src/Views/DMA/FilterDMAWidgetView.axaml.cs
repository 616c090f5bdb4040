/*
 * An Avalonia user control whose only code loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace MITEVEX.Views.Views.DMA;

public partial class FilterDMAWidgetView : UserControl
{
    public FilterDMAWidgetView()
    {
        // Builds the controls declared in the paired XAML file.
        InitializeComponent();
    }
}
