/*
 * Draws a pie chart of credits used by each email on the billing account, counting daily entries
 * dated after SelectedPeriod. Init fetches the account and the daily credits at the same time. It
 * then builds a dictionary keyed by every account email (other users, the primary user and the
 * logged-in user), each starting at zero. Update resets those counts, adds each matching entry's
 * credits to its email and adds a slice for each email with a positive total. SelectedPeriod
 * changes rerun Update through the constructor's subscription, while the chart, made once, follows
 * the _data collection.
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

public partial class UsageByUserViewModel : ViewModelBase, IDisposable
{
	[ObservableProperty] public partial DateTime SelectedPeriod { get; set; }

	private readonly IBillingWebservice _billingWebService;

	private BillingAccount? _billingAccount;

	private List<string>? _emails;

	private List<CreditsUsedByUser>? _dailyCreditsByUser;

	private Dictionary<string, long>? _creditsByUser;

	private readonly IDisposable _selectedPeriodSubscription;

	[ObservableProperty] public partial PieChartViewModel Chart { get; private set; }

	private readonly ObservableCollectionExtended<ChartSeries<ObservableValue>> _data = new();

	private readonly SwChartSeriesType _type = SwChartSeriesType.UsageByUser;

	public UsageByUserViewModel(IBillingWebservice billingWebservice,
		DateTime selectedPeriod)
	{
		Chart = new(_data.ToObservableChangeSet(),
			LiveChartsSwPieChartService.CreateSeries);


		_billingWebService = billingWebservice;
		SelectedPeriod = selectedPeriod;
		
		_selectedPeriodSubscription = this.WhenAnyValue(usageByUserViewModel => usageByUserViewModel.SelectedPeriod)
			.Do(async _ => await Update()).Subscribe();
	}

	public async Task Init()
	{
		try
		{
			// Each setter catches and logs its own failure and leaves its field unset, so one
			// failed request doesn't cancel the other. The null check below then ends Init.
			var tasks = new List<Task> { SetBillingAccount(), SetDailyCreditsUsedByUser() };

			await Task.WhenAll(tasks).WithAggregatedExceptions();

			if (_billingAccount == null || _dailyCreditsByUser == null) return;

			_emails = _billingAccount.AccountUserEmails.OtherUserEmails;

			_creditsByUser = new();

			// TryAdd keeps an email that appears in more than one list as a single key instead of
			// throwing on the duplicate.
			_emails.ForEach(email => _creditsByUser.TryAdd(email, 0));

			_creditsByUser.TryAdd(_billingAccount.AccountUserEmails.PrimaryUserEmail, 0);

			_creditsByUser.TryAdd(_billingAccount.AccountUserEmails.LoggedInUserEmail, 0);

			await Update();
		}
		catch (Exception e)
		{
			await GlobalServices.Logger.Error(e);
		}
	}

	private async Task SetBillingAccount()
	{
		try
		{
			_billingAccount = await _billingWebService.GetBillingAccount();
		}
		catch (Exception e)
		{
			await GlobalServices.Logger.Error(e);
		}
	}

	private async Task SetDailyCreditsUsedByUser()
	{
		try
		{
			_dailyCreditsByUser = await _billingWebService.GetDailyCreditsUsedByUser();
		}
		catch (Exception e)
		{
			await GlobalServices.Logger.Error(e);
		}
	}

	private async Task Update()
	{
		try
		{
			// Update does nothing until Init has built the email dictionary and loaded the daily
			// entries.
			if (_creditsByUser == null) return;

			if (_dailyCreditsByUser == null) return;

			_data.RemoveRange(index: 0, count: _data.Count);

			// The dictionary is reused across updates, so counts from the previous period must be
			// zeroed first.
			foreach (var email in _creditsByUser.Keys) _creditsByUser[email] = 0;

			// Only emails already on the account are counted, and each entry is cast to long,
			// dropping any fractional part. For example, entries (a, 3.7), (a, 2.2) and (x, 5),
			// where x is not on the account, give a = 3 + 2 = 5, and x is ignored.
			foreach (var item in _dailyCreditsByUser)
				if (item.AsAtDate > SelectedPeriod)
					if (_creditsByUser.ContainsKey(item.Email))
						_creditsByUser[item.Email] += (long)item.CreditsUsed;

			foreach (var item in _creditsByUser.Keys)
			{
				// Users with no credits in the period get no slice, so an all-zero period leaves
				// the pie empty.
				if (_creditsByUser[item] <= 0) continue;

				var chartSeries = new SwChartSeries<ObservableValue>
				{
					Name = item,
					Type = _type
				};

				chartSeries.Add(new(_creditsByUser[item]));

				_data.Add(chartSeries);
			}
		}
		catch (Exception e)
		{
			// After logging, the slices are cleared; a failure while clearing is logged
			// separately.
			await GlobalServices.Logger.Error(e);

			try
			{
				_data.RemoveRange(index: 0, count: _data.Count);
			}
			catch (Exception e2)
			{
				await GlobalServices.Logger.Error(e2);
			}
		}
	}


	public void Dispose()
	{
		// The subscription is ended first so a late SelectedPeriod change can't repopulate _data
		// after it is cleared.
		_selectedPeriodSubscription?.Dispose();

		Chart.Dispose();
		_data.Clear();
	}
}
