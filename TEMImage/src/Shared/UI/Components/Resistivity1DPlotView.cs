/*
 * Puts a SkiaPlotView in as its content and binds that view's Model to this control's Model, so
 * every change, including null, passes through to the inner plot view.
 */
using Avalonia;
using Avalonia.Controls;
using OxyPlot;
using TEMImage.Shared.UI.Plot.SkiaHost;

namespace TEMImage.Shared.UI.Components;

/// <summary>Shows a 1D resistivity model plot, panned and zoomed with OxyPlot's default controls.</summary>
public class Resistivity1DPlotView : UserControl
{
    public static readonly StyledProperty<PlotModel?> ModelProperty =
        AvaloniaProperty.Register<Resistivity1DPlotView, PlotModel?>(nameof(Model));

    public Resistivity1DPlotView()
    {
        var plotView = new SkiaPlotView();
        plotView.Bind(SkiaPlotView.ModelProperty, this.GetObservable(ModelProperty));
        Content = plotView;
    }

    public PlotModel? Model
    {
        get => GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }
}
