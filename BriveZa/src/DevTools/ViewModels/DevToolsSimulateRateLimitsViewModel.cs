/*
 * Lets a developer fire synthetic IP-ban and rate-limit events at the injected RateLimitMonitor.
 * The user picks an exchange and a ban end time, and each command builds a DTO from them and calls
 * the monitor directly. The exchange starts as Unknown and the ban end starts five minutes from
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.DevTools;
using MITEVEX.WebService.Models;

namespace BriveZa.DevTools.ViewModels;

[DevToolName("Rate Limit Simulation")]
public partial class DevToolsSimulateRateLimitsViewModel : DevToolViewModelBase {
	private readonly RateLimitMonitor _monitor;

	/// <summary>
	/// Builds a fresh list of every enum value on each read.
	/// </summary>
	public List<ExchangeName> Exchanges => Enum.GetValues<ExchangeName>().ToList();

	[ObservableProperty]
	private ExchangeName exchange;

	/// <summary>
	/// The date picker's own type; the ban end is read from it in UTC.
	/// </summary>
	[ObservableProperty]
	private DateTimeOffset? date;

	public DevToolsSimulateRateLimitsViewModel(RateLimitMonitor monitor) {
		_monitor = monitor;
		Exchange = ExchangeName.Unknown;
		Date = DateTimeOffset.UtcNow.AddMinutes(5);
	}

	[RelayCommand]
	private void SimulateIpBan() {
		// If Date is cleared, GetValueOrDefault yields the default offset, so the ban ends at
		// DateTime.MinValue.
		_monitor.IPBanned(new IPBannedDTO { ExchangeName = Exchange, BannedUntilUTC = Date.GetValueOrDefault().UtcDateTime });
	}

	[RelayCommand]
	private void SimulateRateLimitWarning() {
		// Only the exchange and current time carry data; strings are empty, scope is Unknown and
		// all counts are zero.
		_monitor.RateLimitsRunningLow(new RateLimitSnapshotDTO("", "", RateLimitScope.Unknown, "", null, null, "", "", Exchange, DateTime.UtcNow, 0, 0, 0, 0));
	}

	[RelayCommand]
	private void SimulateRatesExceeded() {
		_monitor.RateLimitsExceeded([new RateLimitSnapshotDTO("", "", RateLimitScope.Unknown, "", null, null, "", "", Exchange, DateTime.UtcNow, 0, 0, 0, 0)]);
	}

	[RelayCommand]
	private void SimulateMultipleRatesExceeded() {
		// Three separate calls, two fixed exchanges then the selected one, so the monitor receives
		// three exceeded events in sequence.
		_monitor.RateLimitsExceeded([new RateLimitSnapshotDTO("", "", RateLimitScope.Unknown, "", null, null, "", "", ExchangeName.InTouchX, DateTime.UtcNow, 0, 0, 0, 0)]);
		_monitor.RateLimitsExceeded([new RateLimitSnapshotDTO("", "", RateLimitScope.Unknown, "", null, null, "", "", ExchangeName.HtxSwap, DateTime.UtcNow, 0, 0, 0, 0)]);
		_monitor.RateLimitsExceeded([new RateLimitSnapshotDTO("", "", RateLimitScope.Unknown, "", null, null, "", "", Exchange, DateTime.UtcNow, 0, 0, 0, 0)]);
	}
}
