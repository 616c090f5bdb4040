/*
 * Avalonia user control whose content is built from its markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos;

public partial class AlgoMetricsView : UserControl
{
    public AlgoMetricsView()
    {
        // Builds the child controls defined in the markup.
        InitializeComponent();
    }
}
