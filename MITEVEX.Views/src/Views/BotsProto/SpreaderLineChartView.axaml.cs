/*
 * Hosts a chart in ChartHost by handing the view, its view model and a new
 * SpreaderChartPresentation to a ChartViewAttachment.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using MITEVEX.ViewModels.ViewModels.BotsProto;
using MITEVEX.TradingView;
using MITEVEX.Views.Views.DMA.Chart;

namespace MITEVEX.Views.Views.BotsProto;

public partial class SpreaderLineChartView : UserControl
{
    public SpreaderLineChartView()
    {
        // Must run first so that ChartHost, declared in the markup, exists before it is passed to
        // the attachment.
        InitializeComponent();

        // The attachment is not kept in a field, and any startup error is handed to the view
        // model's ReportChartStartupError.
        new ChartViewAttachment<SpreaderLineChartViewModel, SpreaderChartPresentation>(
            owner: this,
            host: ChartHost,
            create: () => new SpreaderChartPresentation(TradingViewProductRuntime.CreateSpreaderSessionFactory()),
            initialize: (model, presentation, configuration) => model.AttachChartAsync(
                presentation,
                configuration.NativeLibraryPath,
                configuration.CompilationCacheDirectory),
            reportError: static (model, error) => model.ReportChartStartupError(error));
    }
}
