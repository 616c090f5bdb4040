/*
 * Loads the control's markup, then connects ChartHost to a spreader chart presentation through
 * ChartViewAttachment, typed to SpreadCandleChartViewModel.
 */
using Avalonia.Controls;

using MITEVEX.ViewModels.ViewModels.BotsProto;
using MITEVEX.Views.Views.DMA.Chart;

namespace MITEVEX.Views.Views.BotsProto;

public partial class SpreadCandleChartView : UserControl
{
    public SpreadCandleChartView()
    {
        InitializeComponent();

        // The lambdas are static, so they capture no state; they create the presentation, attach
        // it to the view model with the configured native library path and compilation cache
        // directory, and pass any startup error to the view model.
        _ = new ChartViewAttachment<SpreadCandleChartViewModel, TradingView.SpreaderChartPresentation>(
            this,
            ChartHost,
            static () => new TradingView.SpreaderChartPresentation(TradingViewProductRuntime.CreateSpreaderSessionFactory()),
            static (model, presentation, configuration) => model.AttachChartAsync(
                presentation,
                configuration.NativeLibraryPath,
                configuration.CompilationCacheDirectory),
            static (model, error) => model.ReportChartStartupError(error));
    }
}
