/*
 * Code-behind for an Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Views.Views.FilterFlyout;
using VirtualGrid.Avalonia.Views.DataGrid;

namespace MITEVEX.Views.Views.Algos;

public partial class AlgoInsightsView : UserControl
{
    /// <summary>
    /// Without InitializeComponent the markup's controls are never built and the view stays empty.
    /// </summary>
    public AlgoInsightsView() => InitializeComponent();
}
