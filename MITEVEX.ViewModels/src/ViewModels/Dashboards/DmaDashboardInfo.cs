/*
 * After the exchange, symbol or API key settle on new values, clears both symbols, renews the
 * order and position subscriptions, and restarts.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Dashboards;

public partial class DmaDashboardInfo : DashboardInfo {
	public DmaDashboardInfo() {
		// Because Skip comes after Throttle, changes made within a second of construction fold
		// into the skipped first notification.
		this.WhenAnyValue(r => r.ExchangeName, r => r.SymbolSW, r => r.ApiKeyUniqueId)
			.Throttle(TimeSpan.FromSeconds(1), RxApp.MainThreadScheduler)
			.Skip(1) // Skip the first notification
			.DistinctUntilChanged()
			.Subscribe(values => {
				var (ex, sym, key) = values;
				Symbol = ReferenceSymbol = null;
				UpdateOpenOrdersSubscription();
				UpdateOpenPositionsSubscription();
				StartupSw();
			});
	}
}
