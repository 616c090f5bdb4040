/*
 * Shows net asset value, wallet balance and unrealized PnL in the user's currency. Exposure
 * notifications trigger UpdateValues, which ignores the payload and re-reads all three totals from
 * the funnel. Properties are set directly on whatever thread calls the handler. StopAsync
 * unsubscribes and resets all three values to null.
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
using MITEVEX.Models.EngineModels;
using System.Reactive.Disposables.Fluent;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.Widgets;

[DataContract]
public partial class TotalBalancesViewModel : ViewModelBase, Core.ViewModels.ViewModels.Docking.IDockableContent
{
    [ObservableProperty]
    public partial decimal? NetAssetValue { get; private set; }
    
    [ObservableProperty]
    public partial decimal? UPnL  { get; private set; }
    
    [ObservableProperty]
    public partial decimal? WalletBalance  { get; private set; }
    
    private ISWFunnel _swFunnel;
    
    public TotalBalancesViewModel(ISWFunnel funnel)
    {
        this._swFunnel = funnel;
    }
    
    private Task UpdateValues(SWExposureNotification? c = null)
    {
        try
        {
            List<decimal> allNumbers = [];
            var nav = this._swFunnel.GetNAVInUserCurrency();
            var wb = this._swFunnel.GetWalletBalanceInUserCurrency();
            var upnl = this._swFunnel.GetUpnlInUserCurrency();
            allNumbers.Add(nav);
            allNumbers.Add(wb);
            allNumbers.Add(upnl);
            // One precision is shared by all three numbers, chosen from their maximum. With NAV
            // 150, balance 120 and UPnL -3.456, everything rounds to whole units, so UPnL shows
            // -3. If all are below 100, two decimals are kept, so 45.678 shows 45.68.
            var maxDecimalNumber = allNumbers.Max(x => x) >= 100 ? 0 : 2;
            NetAssetValue = Math.Round(nav, maxDecimalNumber);
            WalletBalance = Math.Round(wb, maxDecimalNumber);
            UPnL = Math.Round(upnl, maxDecimalNumber);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so any properties set before the exception keep
            // their new values and the rest keep old ones.
            GlobalServices.Logger.Error(ex, nameof(UpdateValues));
        }
        
        return Task.CompletedTask;
    }
    
     Task Core.ViewModels.ViewModels.Docking.IDockableContent.InitializeAsync()
    {
        // The null default lets the subscription handler also do the initial fill. Its task is
        // always already completed, so not awaiting it loses nothing.
        UpdateValues();
        _swFunnel.SubscribeToExposures(SWSubscribeType.Subscribe, UpdateValues);
        return Task.CompletedTask;
    }

    Task Core.ViewModels.ViewModels.Docking.IDockableContent.StartAsync()
    {
        return Task.CompletedTask;
    }

    Task Core.ViewModels.ViewModels.Docking.IDockableContent.StopAsync()
    {
        _swFunnel.SubscribeToExposures(SWSubscribeType.Unsubscribe, UpdateValues);
        // Clearing to null makes the widget show no figures until a later InitializeAsync fills
        // them again.
        UPnL = null;
        WalletBalance = null;
        NetAssetValue = null;
        return Task.CompletedTask;
    }
}
