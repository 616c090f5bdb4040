/*
 * Builds a legend entry for algo chart series, with a color chosen from the series type and the
 * algo's buy/sell side, and a formatted last-value label. The constructor stores the algo
 * parameters and instrument, then reads the last point of the first series into LastValue. Setting
 * LastValue runs the generated change hook, which rebuilds DisplayValue. Theming is queued on the
 * UI scheduler, so Color and the glyph flags are set after the constructor returns.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Algos;
using MITEVEX.ViewModels.Services.Charts;
using MITEVEX.ViewModels.ViewModels.Charts;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reactive.Concurrency;
using static MITEVEX.Utilities.GlobalServices;

namespace MITEVEX.ViewModels.ViewModels.Algos.Charting;

/// <summary>
/// Legend item for algo charts including algo-specific series types (scale algo filled/off-book, active orders).
/// Adds a formatted <see cref="DisplayValue"/> for the series' <see cref="LastValue"/>, using the instrument price step when available.
/// </summary>
public partial class AlgoChartLegendItemViewModel : SwCartesianChartLegendItemViewModel
{
	private readonly ExecutionAlgoParameters _algoParameters;
	private readonly AccountInstrumentDTO? _accountInstrument;

	[ObservableProperty]
	public partial bool ShowScatterGlyph { get; private set; }

	[ObservableProperty]
	public partial double? LastValue { get; set; }

	[ObservableProperty]
	public partial string? DisplayValue { get; private set; }

	[ObservableProperty]
	public partial bool IsBestValueItem { get; set; }

	[ObservableProperty]
	public partial bool ShowValue { get; private set; }

	public AlgoChartLegendItemViewModel(
		List<IChartElement> chartItemCollection,
		SwChartSeriesType type,
		string name,
		bool isDarkTheme,
		Guid chartInstanceId,
		ExecutionAlgoParameters algoParameters,
		AccountInstrumentDTO? accountInstrument,
		bool showValue = true,
		bool isPlotLine = false)
		: base(chartItemCollection, type, name, isDarkTheme, chartInstanceId, isPlotLine)
	{
		_algoParameters = algoParameters;
		_accountInstrument = accountInstrument;
		// ShowValue and _accountInstrument must be set before LastValue, because the LastValue
		// change hook reads them at once to build DisplayValue.
		ShowValue = showValue;
		if (FirstItemInCollection is ISeries series)
		{
			// A collection with no points gives null, which leaves DisplayValue null.
			LastValue = series.Values?.Cast<LiveChartsCore.Defaults.DateTimePoint>().LastOrDefault()?.Value;
		}

		Initialize();
	}

	private void Initialize()
	{
		ThemeLegendItem(IsDarkTheme);
	}

	public override void ThemeLegendItem(bool isDarkTheme)
	{
		try
		{
			IsDarkTheme = isDarkTheme;
			// The queued work runs later, so the outer catch never sees its exceptions; the inner
			// try logs them instead.
			RxApp.MainThreadScheduler.Schedule(() =>
			{
				try
				{
					if (Type is SwChartSeriesType.ActiveOrders or SwChartSeriesType.ScaleAlgoActiveOrders)
					{
						var color = ChartThemeHelper.GetActiveOrderColor(_algoParameters.BuySell);
						// A hidden series keeps its hue but gets a quarter of the alpha, so an
						// alpha of 200 becomes 50.
						Color = new ColorAsset { A = IsVisible ? color.Alpha : (byte)(color.Alpha * .25), R = color.Red, G = color.Green, B = color.Blue };
					}
					else if (Type is SwChartSeriesType.ScaleAlgoFilledOrders or SwChartSeriesType.ScaleAlgoOffBookOrders)
					{
						var color = ChartThemeHelper.GetScaleOrderColor(Type, _algoParameters.BuySell);
						Color = new ColorAsset { A = IsVisible ? color.Alpha : (byte)(color.Alpha * .25), R = color.Red, G = color.Green, B = color.Blue };
					}
					else
					{
						var color = ChartThemeHelper.GetSwSeriesColor(ChartInstanceId, Type, SeriesId, isDarkTheme);
						Color = new ColorAsset { A = IsVisible ? color.Alpha : (byte)(color.Alpha * .25), R = color.Red, G = color.Green, B = color.Blue };
					}
					// Dashed series get a 2-on, 1-off pattern; an empty array gives a solid
					// stroke.
					StrokeDashArray = ChartThemeHelper.CheckIsDashedSeries(Type) ? [2, 1] : [];
					ShowScatterGlyph = FirstItemInCollection is ScatterSeries<LiveChartsCore.Defaults.DateTimePoint>;
				}
				catch (Exception e)
				{
					Logger.Error_UI(e, "ThemeLegendItem");
				}
			});
		}
		catch (Exception e)
		{
			Logger.Error_UI(e, "ThemeLegendItem");
		}
	}

	partial void OnLastValueChanged(double? value)
	{
		try
		{
			// When values are hidden, or there is no last value, the label is cleared rather than
			// left stale.
			if (ShowValue && value.HasValue)
			{
				if (_accountInstrument?.PriceStepSize is not null)
				{
					// With a known price step, formatting uses that step and the quote currency.
					DisplayValue = AlgoUIHelper.GetPriceString((decimal)value.Value, _accountInstrument.PriceStepSize.Value, _accountInstrument?.QuoteCurrency ?? "");
				}
				else
				{
					// Without a price step, magnitudes of 1 or more are rounded with group
					// separators, so 1234.5 becomes "1,235", and smaller ones keep up to eight
					// decimals.
					DisplayValue = $"{((double)value).ToString(Math.Abs((decimal)value) >= 1 ? "N0" : "0.########", CultureInfo.InvariantCulture)} {_accountInstrument?.QuoteCurrency}";
				}
			}
			else
			{
				DisplayValue = null;
			}
		}
		catch (Exception e)
		{
			Logger.Error_UI(e, "OnLastValueChanged");
		}
	}
}
