/*
 * Shows the all-keys notional risk figures: leverage, derivative notional, unrealized PnL, and
 * spot, stablecoin and fiat wallet balances. InitializeAsync first pushes the funnel's current
 * metrics through UpdateValues and then registers UpdateValues for later pushes. StopAsync removes
 * that registration. UpdateValues rounds everything off the UI thread and only queues the six
 * assignments on RxApp.MainThreadScheduler.
 */
using System.Runtime.Serialization;
using System.Threading.Tasks;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using System.Reactive.Linq;
using System;
using MITEVEX.Models.DTO.Private;
using System.Linq;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Security.AccessControl;
using System.Timers;
using MITEVEX.Utilities;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using System.Xml.Serialization;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Velopack;
using Velopack.Sources;
using MITEVEX.Models.Interfaces;
using System.Reactive.Disposables.Fluent;
using MITEVEX.Models.EngineModels;
using DynamicData;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Reactive.Concurrency;

namespace MITEVEX.ViewModels.Widgets;

[DataContract]
public partial class NotionalRiskMetricViewModel : ViewModelBase, Core.ViewModels.ViewModels.Docking.IDockableContent
{
    [ObservableProperty]
    public partial decimal? Leverage { get; private set; }
    
    [ObservableProperty]
    public partial decimal? DerivativeValue  { get; private set; }
    
    [ObservableProperty]
    public partial decimal? UPnL  { get; private set; }
    
    [ObservableProperty]
    public partial decimal? SpotBalance    { get; private set; }
    
    [ObservableProperty]
    public partial decimal? StableBalance { get; private set; }
    
    [ObservableProperty]
    public partial decimal? FiatBalance { get; private set; }
    
    public string NotionalRiskInfoUrl  => "https://docs.example/guide/portfolio/dashboards/portfolio-dashboard#notional-risk-metric";

    
    private ISWFunnel _swFunnel;
    
    public NotionalRiskMetricViewModel(ISWFunnel funnel)
    {
        this._swFunnel = funnel;
    }

    private Task UpdateValues(List<NotionalRiskMetric> metrics)
    {
        try
        {
            decimal toLeverage = 0,
                toDerivative = 0,
                toPnl = 0,
                toSpot = 0,
                toStable = 0,
                toFiat = 0;
            
            // Only the aggregate entry keyed by GlobalConstants.AllUniqueKeys is used, and per-key
            // entries are ignored. If it is missing, all six properties are set to 0 rather than
            // left null.
            var allKeysMetrics =
                metrics.FirstOrDefault(x => x.ApiKeyUniqueId == GlobalConstants.AllUniqueKeys);
            
            if (allKeysMetrics is not null)
            {
                toLeverage = Math.Round(allKeysMetrics.CustomLeverageNumber, 2);
                // The display precision follows MaxValue(): 100 or more gives whole numbers,
                // otherwise two decimals. With a maximum of 250, a notional of 1234.567 shows
                // 1235. With a maximum of 42.3, a UPnL of 3.456 shows 3.46. Math.Round rounds
                // midpoints to even by default, so 1234.5 shows 1234. Leverage is always kept to
                // two decimals.
                var iNumber = allKeysMetrics.MaxValue() >= 100 ? 0 : 2;
                toDerivative = Math.Round(allKeysMetrics.DerivativeNotional, iNumber);
                toPnl = Math.Round(allKeysMetrics.UPnL, iNumber);
                toSpot = Math.Round(allKeysMetrics.SpotWalletBalance, iNumber);
                toStable = Math.Round(allKeysMetrics.StableCoinWalletBalance, iNumber);
                toFiat = Math.Round(allKeysMetrics.FiatWalletBalance, iNumber);
            }
                
            // Values are computed into locals first, so the queued lambda only copies finished
            // numbers onto the bound properties.
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                Leverage = toLeverage;
                DerivativeValue = toDerivative;
                UPnL = toPnl;
                SpotBalance = toSpot;
                StableBalance = toStable;
                FiatBalance = toFiat;
            });
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so the returned task always completes and the
            // properties keep their previous values.
            GlobalServices.Logger.Error(ex, nameof(UpdateValues));
        }
        
        return Task.CompletedTask;
    }
    
    async Task Core.ViewModels.ViewModels.Docking.IDockableContent.InitializeAsync()
    {
        // The current snapshot is applied before subscribing so the widget has figures without
        // waiting for the first pushed update.
        await UpdateValues(_swFunnel.GetNotionalRiskMetrics());
        _swFunnel.SubscribeToNotionalRiskMetric(SWSubscribeType.Subscribe,  UpdateValues);
    }
    
    Task Core.ViewModels.ViewModels.Docking.IDockableContent.StartAsync()
    {
        return Task.CompletedTask;
    }

    Task Core.ViewModels.ViewModels.Docking.IDockableContent.StopAsync()
    {
        // The same method group is passed so the handler added in InitializeAsync is the one
        // unregistered.
        _swFunnel.SubscribeToNotionalRiskMetric(SWSubscribeType.Unsubscribe, UpdateValues);
        return Task.CompletedTask;
    }
}
