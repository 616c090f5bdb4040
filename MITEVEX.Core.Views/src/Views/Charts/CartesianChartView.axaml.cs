using Avalonia.Controls;
using Avalonia.Input;

namespace MITEVEX.Core.Views.Views.Charts;

public partial class CartesianChartView : UserControl
{
    public CartesianChartView()
    {
        InitializeComponent();
        Chart.PointerWheelChanged += (_, _) => OnZoomed();
        Chart.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Left)
            {
                OnZoomed();
            }
        };
    }

    /// <summary>
    /// Zooming or panning the chart offers the reset button.
    /// </summary>
    partial void OnZoomed();
}
