/*
 * Code-behind for an Avalonia user control; its layout lives in markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos;

public partial class AlgoDetailsTableWidgetView : UserControl
{
    public AlgoDetailsTableWidgetView()
    {
        this.InitializeComponent(loadXaml: true);
    }
}
