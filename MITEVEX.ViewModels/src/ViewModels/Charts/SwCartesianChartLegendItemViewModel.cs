/*
 * Legend entry for a cartesian chart that takes its series id from the first chart element's tag
 * and recolors itself when the theme changes. ThemeLegendItem stores the theme and queues
 * LateThemeLegendItem on the main-thread scheduler. That method picks a color for a plot line, an
 * exchange balance or another series type and id, dims the color when the item is hidden, and
 * gives dashed types a dash pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using CommunityToolkit.Mvvm.ComponentModel;
using LiveChartsCore.Kernel;
using ReactiveUI;
using SkiaSharp;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services.Charts;

namespace MITEVEX.ViewModels.ViewModels.Charts;

public partial class SwCartesianChartLegendItemViewModel : ChartLegendItemViewModel
{
    [ObservableProperty]
    public partial double[] StrokeDashArray { get; protected set; } = Array.Empty<double>();

    public readonly bool IsPlotLine;
    public SwChartSeriesType Type { get; }
    public int SeriesId { get; }

    public SwCartesianChartLegendItemViewModel(
        List<IChartElement> chartItemCollection,
        SwChartSeriesType type,
        string name,
        bool isDarkTheme,
        Guid chartInstanceId,
        bool isPlotLine) : base(chartItemCollection, name, isDarkTheme, chartInstanceId)
    {
        Type = type;
        IsPlotLine = isPlotLine;
        // SeriesId stays 0 when the collection has no first item or its tag is not an SwChartTag.
        if (FirstItemInCollection?.Tag is SwChartTag tag)
        {
            SeriesId = tag.SeriesId;
        }
    }

    public void ResetLegendItemVisibility()
    {
        IsVisible = true;
        // Iterates over a copy of the collection, and every element takes the item's visibility,
        // which is now true.
        foreach (var item in ChartItemCollection.ToList())
        {
            item.IsVisible = IsVisible;
        }
    }

    public override void ThemeLegendItem(bool isDarkTheme)
    {
        IsDarkTheme = isDarkTheme;
        // The color is applied later on the main thread, not before this method returns.
        RxApp.MainThreadScheduler.Schedule(LateThemeLegendItem);
    }

    private void LateThemeLegendItem()
    {
        try
        {
            SwChartTag? tag = null;
            if (FirstItemInCollection?.Tag is SwChartTag tagInItem)
            {
                tag = tagInItem;
            }

            var color = default(SKColor);

            if (IsPlotLine)
            {
                color = ChartThemeHelper.GetSwPlotBandColor(ChartInstanceId, Type, IsDarkTheme).Color;
            }
            else if (Type == SwChartSeriesType.ExchangeBalance)
            {
                color = ChartThemeHelper.GetExchangeColor(ChartInstanceId, Name, IsDarkTheme);
            }
            else
            {
                color = ChartThemeHelper.GetSwSeriesColor(ChartInstanceId, Type, tag?.SeriesId ?? 0, IsDarkTheme);
            }

            // A hidden item keeps a quarter of the alpha: 255 becomes 63.75, which the cast cuts
            // to 63.
            Color = new()
            {
                A = IsVisible ? color.Alpha : (byte)(color.Alpha * 0.25),
                R = color.Red,
                G = color.Green,
                B = color.Blue
            };

            if (ChartThemeHelper.CheckIsDashedSeries(Type))
            {
                StrokeDashArray = [2, 1];
            }
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(ThemeLegendItem));
        }
    }
}
