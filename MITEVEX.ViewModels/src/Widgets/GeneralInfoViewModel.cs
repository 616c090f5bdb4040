/*
 * Shows three live counters on a dashboard widget: how many exchanges have loaded, and the open
 * orders and open positions summed over the loaded API keys. InitializeAsync registers
 * OnExchangeLoadProgress with DesktopServices.Subway and opens a change stream on the shared API
 * key cache. StopAsync undoes both registrations. Every property write is moved onto
 * RxApp.MainThreadScheduler, so bound views are only updated from the UI thread.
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
using MITEVEX.ViewModels.Services;
using DynamicData;
using MITEVEX.Models.EngineModels;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Reactive.Concurrency;


namespace MITEVEX.ViewModels.Widgets;

[DataContract]
public partial class GeneralInfoViewModel : ViewModelBase, Core.ViewModels.ViewModels.Docking.IDockableContent
{
    [ObservableProperty]
    public partial decimal LoadedAccounts { get; private set; }
    
    [ObservableProperty]
    public partial int OpenOrders { get; private set; }
    
    [ObservableProperty]
    public partial int OpenPositions { get; private set; }
    
    private ApiKeyWithExchangeSource _apiKeyWithExchangeSource;
    
    private IDisposable? _subscription;
    
    public GeneralInfoViewModel(ApiKeyWithExchangeSource apiKeyWithExchangeSource)
    {
        _apiKeyWithExchangeSource = apiKeyWithExchangeSource;
    }
    
    private Task OnExchangeLoadProgress(SWExchangeLoadProgressDTO dto)
    {
        // The count is read on the caller's thread and captured, so only the assignment is queued
        // on the UI scheduler. The progress payload itself is not read.
        var newCount = DesktopServices.Subway.GetLoadedSWExchanges().Count;

        RxApp.MainThreadScheduler.Schedule(() =>
        {
            LoadedAccounts = newCount;
        });
        
        return Task.CompletedTask;
    }
    
    Task Core.ViewModels.ViewModels.Docking.IDockableContent.InitializeAsync()
    {
        DesktopServices.Subway.SubscribeToSWExchangeLoadProgress(SWSubscribeType.Subscribe,  OnExchangeLoadProgress);
        
        // Any change set from LoadedApiKeys triggers a full recount over all items, not an
        // incremental one. ObserveOn comes before Select, so the setters run on the main thread. A
        // null count adds zero, so keys with 3, null and 2 open orders give 5.
        _subscription = _apiKeyWithExchangeSource.LoadedApiKeys.Connect()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Select(_ =>
            {
                OpenOrders = _apiKeyWithExchangeSource.LoadedApiKeys.Items.Sum(y => y.OpenOrders ?? 0);
                OpenPositions = _apiKeyWithExchangeSource.LoadedApiKeys.Items.Sum(y => y.OpenPositions ?? 0);
                
                return Task.CompletedTask;
            })
            .Subscribe();

        return Task.CompletedTask;
    }

    Task Core.ViewModels.ViewModels.Docking.IDockableContent.StartAsync()
    {
        return Task.CompletedTask;
    }

    Task Core.ViewModels.ViewModels.Docking.IDockableContent.StopAsync()
    {
        // The same method group is passed so the handler registered in InitializeAsync is the one
        // removed. The null-conditional dispose lets StopAsync run even if InitializeAsync never
        // did.
        DesktopServices.Subway.SubscribeToSWExchangeLoadProgress(SWSubscribeType.Unsubscribe,  OnExchangeLoadProgress);
        
        _subscription?.Dispose();
        
        return Task.CompletedTask;
    }
}
