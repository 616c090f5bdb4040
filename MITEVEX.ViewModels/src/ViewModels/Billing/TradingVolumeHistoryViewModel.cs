/*
 * Plots each billing account's running total over time as its own line, using only tallies dated
 * after SelectedPeriod. Init fetches the tallies once, moves their dates to local time and builds
 * the chart. After that, each SelectedPeriod change rebuilds the chart from the cached list,
 * through the subscription made in the constructor. Each rebuild disposes the old chart view
 * model, empties the shared series collection and creates a new CartesianChartViewModel bound to
 * that collection's change set.
 */
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData.Binding;
using LiveChartsCore.Defaults;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.Services.Charts;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Billing;

public partial class TradingVolumeHistoryViewModel : ViewModelBase, IDisposable
{
	[ObservableProperty] public partial DateTime SelectedPeriod { get; set; }

	private readonly IBillingWebservice _billingWebService;

	private List<RunningDailyTallyItem>? _dailyTallies;

	private readonly IDisposable _selectedPeriodSubscription;

	private const string _defaultTimeFormat = "dd MMM";

	[ObservableProperty] public partial CartesianChartViewModel? Chart { get; private set; }

	private readonly ObservableCollectionExtended<ChartSeries<DateTimePoint>>
		_seriesCollection = [];

	public TradingVolumeHistoryViewModel(IBillingWebservice billingWebService, DateTime selectedPeriod)
	{
		SelectedPeriod = selectedPeriod;
		
		_billingWebService = billingWebService;

		// Any rebuild fired before Init has stored the tallies stops at the null check in
		// CreateChartFromSelectedPeriod.
		_selectedPeriodSubscription = this.WhenAnyValue(tradingVolumeHistoryViewModel => tradingVolumeHistoryViewModel.SelectedPeriod)
			.Do(async _ => await CreateChartFromSelectedPeriod()).Subscribe();
	}

	public async Task Init()
	{
		try
		{
			_dailyTallies = await _billingWebService.GetRunningTally();

			// Dates are converted in place once, so each later rebuild compares the stored local
			// times with SelectedPeriod without converting them again.
			foreach (var item in _dailyTallies) item.AsAtDate = (item.AsAtDate).ToLocalTime();

			await CreateChartFromSelectedPeriod();
		}
		catch (Exception e)
		{
			await GlobalServices.Logger.Error(e);
		}
	}

	private async Task CreateChartFromSelectedPeriod()
	{
		try
		{
			if (_dailyTallies == null) return;

			Chart?.Dispose();

			_seriesCollection.RemoveRange(index: 0, count: _seriesCollection.Count);

			var points = new Dictionary<int, List<DateTimePoint>>();

			// Points are grouped per account, and tallies dated on or before SelectedPeriod are
			// skipped. For example, tallies (7, day 1, 100), (7, day 2, 150) and (9, day 2, 40)
			// make two lists: account 7 with two points and account 9 with one.
			foreach (var t in _dailyTallies)
				if (t.AsAtDate > SelectedPeriod)
				{
					if (!points.TryGetValue(t.BillingAccountId, out var pt))
					{
						pt = [];
						points.Add(t.BillingAccountId, pt);
					}

					pt.Add(new(t.AsAtDate, (double)t.RunningTotal));
				}

			foreach (var p in points)
			{
				var chartSeries = new SwChartSeries<DateTimePoint>
				{
					Name = "User Id: " + p.Key,
					Type = SwChartSeriesType.TradingVolumeHistory
				};

				chartSeries.AddRange(p.Value);

				_seriesCollection.Add(chartSeries);
			}

			var series = _seriesCollection.ToObservableChangeSet();

			// A fresh chart view model is bound to the refilled series collection, replacing the
			// one disposed above.
			Chart = new(series,
				LiveChartsSwCartesianChartService.CreateSeries,
				xAxisLabeler: LiveChartsAxisFormatHelper.GetDefaultXAxisLabeler(_defaultTimeFormat),
				yAxisLabeler: LiveChartsAxisFormatHelper.GetDefaultYAxisLabeler());
			
			Chart.SetChartParameters(SelectedPeriod, DateTime.UtcNow.AddDays(-1));
		}
		catch (Exception e)
		{
			// After logging, the series are emptied so no part-built set stays on screen; a
			// failure while clearing is logged in turn.
			await GlobalServices.Logger.Error(e);

			try
			{
				_seriesCollection.RemoveRange(index: 0, count: _seriesCollection.Count);
			}
			catch (Exception e2)
			{
				await GlobalServices.Logger.Error(e2);
			}
		}
	}

	public void Dispose()
	{
		// Ending the subscription first means no later SelectedPeriod change can start a rebuild
		// while the chart is being released.
		_selectedPeriodSubscription?.Dispose();

		Chart?.Dispose();
		_seriesCollection.Clear();
	}
}
