using MITEVEX.Core.ViewModels.ViewModels.Charts;

namespace MITEVEX.Core.Views.Views.Charts;

public partial class CartesianChartView
{
    /// <summary>
    /// Any zoom on a chart whose view model is a CartesianChartViewModel shows the reset button;
    /// nothing here hides it again.
    /// </summary>
    partial void OnZoomed()
    {
        // With any other data context the zoom leaves no trace in the view model.
        if (DataContext is CartesianChartViewModel viewModel)
        {
            viewModel.ShowChartZoomResetButton = true;
        }
    }
}
