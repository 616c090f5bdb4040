/*
 * Turns rate-limit and IP-ban notifications from the monitor into a single banner state. Each
 * callback records the exchange with a timestamp in one of three concurrent dictionaries and then
 * calls Show. A five-second timer prunes entries older than 20 seconds and calls Show again, so
 * the banner clears itself once notifications stop. Show picks the most severe condition present,
 * builds text, priority and the affected exchange set, and pushes them to the bound properties on
 * the main thread only when something changed. The info command hands the same dictionaries to a
 * dialog view model.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.ViewModels.ViewModels.RateLimits;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using MITEVEX.ViewModels.Services;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Enums;
using MITEVEX.Utilities;
using ReactiveUI;
using System.Reactive.Linq;
using DynamicData;
using System.Reactive.Concurrency;

namespace MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels;

public partial class RateLimitBannerViewModel : BannerItemBaseViewModel
{
    WebService.Models.ExchangeName _lastExchangeWithRateLimitIssue;

	public ObservableCollection<WebService.Models.ExchangeName> AffectedExchanges { get; private set; } = new();

	[ObservableProperty] string mainText = "";
	[ObservableProperty] string subText = "";

	/// <summary>
	/// Each map keeps the last time an exchange was reported; the rate maps use local time,
	/// matching the local-time cutoff in RemoveExpiredRates.
	/// </summary>
	ConcurrentDictionary<WebService.Models.ExchangeName, DateTime> _ratesLow = new();
	ConcurrentDictionary<WebService.Models.ExchangeName, DateTime> _ratesExceeded = new();
	/// <summary>
	/// MarkedUTC is what pruning measures against; BannedUntilUTC is only used for display and the
	/// info dialog.
	/// </summary>
	ConcurrentDictionary<WebService.Models.ExchangeName, (DateTime MarkedUTC, DateTime BannedUntilUTC)> _ipBans = new();

	public RateLimitBannerViewModel(IRateLimitMonitor rateLimitMonitor)
	{
		ShowCloseButton = false;

		rateLimitMonitor.SubscribeToOnRateLimitsRunningLow(SWSubscribeType.LastWinsNonAwaited, Instance_OnRateLimitsRunningLow);
		rateLimitMonitor.SubscribeToOnRateLimitsExceeded(SWSubscribeType.LastWinsNonAwaited, Instance_OnRateLimitsExceeded);
		rateLimitMonitor.SubscribeToOnIPBanned(SWSubscribeType.LastWinsNonAwaited, Instance_OnIPBanned);

		Observable
			.Interval(TimeSpan.FromSeconds(5))
			.ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ => RemoveExpiredRates());
	}

	void RemoveExpiredRates()
	{
		// Rates...
		var secondsToKeep = 20;
		// Keys are materialised with ToList before removal so the dictionary is not changed while
		// the query enumerates it. Example: an entry stamped 10:00:00 goes on the first tick after
		// 10:00:20.
		_ratesLow.Where(x => x.Value < DateTime.Now.AddSeconds(-secondsToKeep)).Select(x => x.Key).ToList().ForEach(x => _ratesLow.Remove(x, out _));
		_ratesExceeded.Where(x => x.Value < DateTime.Now.AddSeconds(-secondsToKeep)).Select(x => x.Key).ToList().ForEach(x => _ratesExceeded.Remove(x, out _));

		// IP bans...
		_ipBans.Where(x => x.Value.MarkedUTC < DateTime.UtcNow.AddSeconds(-secondsToKeep)).Select(x => x.Key).ToList().ForEach(x => _ipBans.Remove(x, out _));

		// Called even when nothing was removed; Show skips the update when the result matches what
		// is displayed.
		Show();
	}

	Task Instance_OnRateLimitsRunningLow(RateLimitSnapshotDTO e)
	{
		_lastExchangeWithRateLimitIssue = e.ExchangeName;
		_ratesLow[e.ExchangeName] = DateTime.Now;

		Show();
		return Task.CompletedTask;
	}

	Task Instance_OnRateLimitsExceeded(List<RateLimitSnapshotDTO> e)
	{
		// Guards First() against an empty list; with no entries the loop does nothing but Show
		// still runs.
		if (e.Count > 0)
			_lastExchangeWithRateLimitIssue = e.First().ExchangeName;

		foreach (var x in e)
			_ratesExceeded[x.ExchangeName] = DateTime.Now; // Track the exchanges exceeding the rate limit.

		Show();
		return Task.CompletedTask;
	}

	Task Instance_OnIPBanned(IPBannedDTO e)
	{
		_ipBans[e.ExchangeName] = (DateTime.UtcNow, e.BannedUntilUTC);
		Show();
		return Task.CompletedTask;
	}

	void Show()
	{
		var priority = BannerPriority.None;
		var mainText = "";
		var subText = "";
		var affectedExchanges = new HashSet<WebService.Models.ExchangeName>();

		WebService.Models.ExchangeName? banningExchangeName = null;
		DateTime? banningExchangeUntilUTC = null;

		// Count and key are read separately, so TryGetValue covers the entry being pruned in
		// between, in which case the single-ban branch is skipped.
		if (_ipBans.Count == 1)
		{
			var firstKV = _ipBans.Keys.First();
			if (_ipBans.TryGetValue(firstKV, out var value))
			{
				banningExchangeName = firstKV;
				banningExchangeUntilUTC = value.BannedUntilUTC;
			}
		}

		// Branches go from most to least severe and only the first match applies; one exchange
		// exceeded and another running low shows only the exceeded text, listing just the first.
		if (_ipBans.Count > 1)
		{
			mainText = $"Multiple IP Bans.";
			subText = "Please stop to prevent prolonged bans";
			priority = BannerPriority.Warning_4;
			foreach (var x in _ipBans.Keys)
				affectedExchanges.Add(x);
		}
		else if (banningExchangeName is not null && banningExchangeUntilUTC is not null)
		{
			// Remaining ban time, e.g. a ban ending at 12:05 UTC checked at 12:00 UTC gives a
			// five-minute span to format.
			var tsDiffString = TimeUtils.GetRoundedTimeStringFromSpan(banningExchangeUntilUTC.Value - DateTime.UtcNow);
			mainText = $"IP Ban - {tsDiffString}.";
			subText = $"Banned until {banningExchangeUntilUTC.Value} UTC.";
			priority = BannerPriority.Warning_4;
			affectedExchanges.Add(banningExchangeName.Value);
		}
		else if (_ratesExceeded.Count > 0)
		{
			mainText = $"Rate Limits Exceeded.";
			subText = "Please slow down before being banned.";
			priority = BannerPriority.Warning_4;
			foreach (var x in _ratesExceeded.Keys)
				affectedExchanges.Add(x);
		}
		else if (_ratesLow.Count > 0)
		{
			mainText = $"Rate Limit Warning.";
			subText = "Please slow down.";
			priority = BannerPriority.Warning_3;
			foreach (var x in _ratesLow.Keys)
				affectedExchanges.Add(x);
		}


		// The symmetric difference is empty only when displayed and new sets hold the same
		// exchanges; {A} against {A,B} leaves {B}.
		var diff = AffectedExchanges.ToHashSet();
		diff.SymmetricExceptWith(affectedExchanges);

		// The last clause re-applies the state when there is something to show but the banner is
		// currently hidden.
		var areDifferent =
			MainText != mainText ||
			SubText != subText ||
			diff.Any() ||
			Priority != priority ||
			(priority != BannerPriority.None && !IsVisible);

		// Property writes go through the main scheduler because Show is reached from monitor
		// callbacks as well as the timer.
		if (areDifferent)
			RxApp
				.MainThreadScheduler
				.Schedule(() =>
				{
					Priority = priority;
					IsVisible = Priority != BannerPriority.None;

					MainText = mainText;
					SubText = subText;
					AffectedExchanges.Clear();
					AffectedExchanges.AddRange(affectedExchanges);
				});
	}

	[RelayCommand]
	async Task ShowRateLimitInfo()
	{
		try
		{
			// Low and exceeded exchanges are merged and deduplicated; bans are passed with only
			// their end time.
			var vm = new RateLimitExplanationViewModel(
			[.. _ratesExceeded.Keys
				.Concat(_ratesLow.Keys)
				.ToHashSet()],
			_ipBans.ToDictionary(x => x.Key, x => x.Value.BannedUntilUTC));

			await DesktopServices
				.WindowDialogService
				.ShowDialog("Rates running low", vm, "OK");
		}
		catch (Exception ex)
		{
			// Failures while building or opening the dialog are logged instead of escaping the
			// command.
			await GlobalServices.Logger.Error_UI(ex, nameof(ShowRateLimitInfo));
		}
	}
}
