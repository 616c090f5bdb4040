/*
 * Shows how credits were spent across exchanges as a pie chart, summing CreditsUsed per exchange
 * for entries dated after SelectedPeriod. The pie chart view model is made once in the constructor
 * and bound to the series collection's change set, so Update only replaces that collection's
 * contents. Init loads the data once and draws the chart. Later SelectedPeriod changes redraw it
 * from the cached list through the subscription. Exchanges with a share of at most the threshold
 * are merged into one "Other" slice.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData.Binding;
using LiveChartsCore.Defaults;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.Services.Charts;
using MITEVEX.WebService.Models;
using System.Reactive.Linq;
using MITEVEX.Core.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Billing;

public partial class UsageByExchangeViewModel : ViewModelBase, IDisposable
{
	[ObservableProperty] public partial DateTime SelectedPeriod { get; set; }

	/// <summary>
	/// Share of the total, in percent, that an exchange must exceed to get its own slice.
	/// </summary>
	private const double _minPercent = 5;

	private readonly IBillingWebservice _billingWebService;

	private List<CreditsUsedByExchange>? _creditsUsedByExchange;

	private readonly IDisposable _selectedPeriodSubscription;

	[ObservableProperty] public partial PieChartViewModel Chart { get; private set; }

	private readonly ObservableCollectionExtended<ChartSeries<ObservableValue>> _seriesCollection = new();

	private readonly SwChartSeriesType _type = SwChartSeriesType.ExchangeBalance;

	public UsageByExchangeViewModel(IBillingWebservice billingWebService,
		DateTime selectedPeriod)
	{
		// The chart lives as long as this object; slices reach it only through changes to
		// _seriesCollection.
		Chart = new(_seriesCollection.ToObservableChangeSet(),
			LiveChartsSwPieChartService.CreateSeries);


		_billingWebService = billingWebService;
		SelectedPeriod = selectedPeriod;
		

		_selectedPeriodSubscription = this.WhenAnyValue(usageByExchangeViewModel => usageByExchangeViewModel.SelectedPeriod)
			.Do(async _ => await Update()).Subscribe();
	}

	public async Task Init()
	{
		try
		{
			_creditsUsedByExchange = await _billingWebService.GetCreditsUsedByExchange();
			await Update();
		}
		catch (Exception e)
		{
			await GlobalServices.Logger.Error(e);
		}
	}

	public async Task Update()
	{
		try
		{
			if (_creditsUsedByExchange == null) return;

			_seriesCollection.RemoveRange(index: 0, count: _seriesCollection.Count);

			// Credits are keyed by the exchange's string form, so repeated entries for one
			// exchange add up into one value.
			var dict = new Dictionary<string, double>();
			var total = 0.0;

			foreach (var item in _creditsUsedByExchange)
				if (item.AsAtDate > SelectedPeriod)
				{
					if (dict.ContainsKey(item.Exchange.ToString()))
						dict[item.Exchange.ToString()] += item.CreditsUsed;
					else
						dict.Add(item.Exchange.ToString(), item.CreditsUsed);
					total += item.CreditsUsed;
				}

			var filtered = new Dictionary<string, double>();
			var other = 0.0;

			// With totals A=90, B=6 and C=4 the total is 100, so A (90%) and B (6%) are kept and C
			// (4%) goes into Other. A share of exactly 5% also goes to Other, because the test is
			// strict. If no entries are in range, the dictionary is empty and no slices are made.
			foreach (var item in dict)
				if ((item.Value / total * 100) > _minPercent)
					filtered.Add(item.Key, item.Value);
				else
					other += item.Value;

			foreach (var item in filtered)
			{
				var chartSeries = new SwChartSeries<ObservableValue>
				{
					Name = item.Key,
					Type = _type
				};

				chartSeries.Add(new(item.Value));

				_seriesCollection.Add(chartSeries);
			}

			// The Other slice appears only when some exchange fell under the threshold with a
			// positive amount.
			if (other > 0)
			{
				var otherSeries = new SwChartSeries<ObservableValue>
				{
					Name = "Other",
					Type = _type
				};

				otherSeries.Add(new(other));

				_seriesCollection.Add(otherSeries);
			}
		}
		catch (Exception e)
		{
			// After logging, the slices are cleared so the pie shows nothing rather than a partial
			// set.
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
		// The subscription is ended before the chart is released, so Update can't run against a
		// disposed chart.
		_selectedPeriodSubscription?.Dispose();

		Chart.Dispose();
		_seriesCollection.Clear();
	}
}
