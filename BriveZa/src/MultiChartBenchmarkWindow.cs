using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.ViewModels.ViewModels.Dashboards;

namespace BriveZa;

/// <summary>
/// The window App shows after login in place of the main window when a chart benchmark is asked
/// for (MultiChartBenchmarkOptions): the given number of chart widgets side by side, each shown
/// through the view locator. Only the chart count and scenario are read here.
/// </summary>
internal sealed class MultiChartBenchmarkWindow : Window
{
    public MultiChartBenchmarkWindow(IServiceProvider serviceProvider, MultiChartBenchmarkOptions options)
    {
        Title = $"Chart benchmark: {options.ChartCount} charts, {options.Scenario}";
        var charts = new UniformGrid();
        for (int i = 0; i < options.ChartCount; i++)
        {
            charts.Children.Add(new ContentControl { Content = serviceProvider.GetRequiredService<LinkTradingViewChartWidgetViewModel>() });
        }

        Content = charts;
    }
}
