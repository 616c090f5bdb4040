/*
 * Code-behind for an Avalonia user control whose constructor only loads the content defined in its
 * markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Core.Views.Behaviors;
using VirtualGrid.Avalonia.Views.DataGrid;

namespace MITEVEX.Views.Views.Algos;

public partial class AlgoGridView : UserControl
{
    public AlgoGridView()
    {
        InitializeComponent();
    }
}
