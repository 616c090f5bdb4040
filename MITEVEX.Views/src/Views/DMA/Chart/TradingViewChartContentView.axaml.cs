/*
 * Hosts a TradingView chart by giving a ChartViewAttachment this control, its ChartHost element, a
 * presentation factory and delegates that attach the chart to the view model, report startup
 * errors or retry, while the retry button routes back through that attachment.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MITEVEX.TradingView;
using MITEVEX.ViewModels.ViewModels.DMA.Chart;

namespace MITEVEX.Views.Views.DMA.Chart;

public partial class TradingViewChartContentView : UserControl
{
    private readonly ChartViewAttachment<TradingViewChartContentViewModel, TradingViewChartPresentation> _attachment;

    public TradingViewChartContentView()
    {
        InitializeComponent();

        // ChartHost is set by InitializeComponent, so this must follow it; initial and retry
        // attaches differ only in retryFaultedChart, false at startup and true on retry.
        _attachment = new ChartViewAttachment<TradingViewChartContentViewModel, TradingViewChartPresentation>(
            this,
            ChartHost,
            () => new TradingViewChartPresentation(
                TradingViewProductRuntime.CreateSessionFactory()),
            (model, presentation, configuration) =>
                model.AttachChartAsync(
                    presentation,
                    configuration.DocumentUrl,
                    configuration.NativeLibraryPath,
                    configuration.CompilationCacheDirectory,
                    default,
                    retryFaultedChart: false),
            (model, error) =>
            {
                model.ReportChartStartupError(error);
            },
            retryInitialize: (model, presentation, configuration) =>
                model.AttachChartAsync(
                    presentation,
                    configuration.DocumentUrl,
                    configuration.NativeLibraryPath,
                    configuration.CompilationCacheDirectory,
                    default,
                    retryFaultedChart: true));
    }

    private async void OnRetryChartClick(object? sender, RoutedEventArgs args)
    {
        // Clicks do nothing unless DataContext is the chart view model.
        if (DataContext is TradingViewChartContentViewModel viewModel)
        {
            await viewModel.RetryChartAsync(_attachment.RetryAsync);
        }
    }
}
