/*
 * Reflects how far the exchanges behind a set of API keys have loaded, for one sidebar entry. The
 * constructor subscribes to the key list's change stream, and every change set recomputes
 * LoadingStatus and ShowStatusIcon from the current items. The subscription is held in
 * _disposables until Dispose.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;

namespace MITEVEX.ViewModels.ViewModels.SideBar;

public partial class ApiKeySideBarItemViewModel : SideBarItemViewModel, IDisposable
{
   private readonly ApiKeyWithExchangeSource _apiKeyViewModelProvider;

   [ObservableProperty]
   public partial bool ShowStatusIcon { get; set; }

   [ObservableProperty]
   public partial SWExchangeLoadingStatus LoadingStatus { get; private set; }

   private readonly CompositeDisposable _disposables = [];

   public ApiKeySideBarItemViewModel(string title, string icon, LoadedExchangesViewModel content, ApiKeyWithExchangeSource apiKeyViewModelProvider)
      : base(title, icon, content)
   {
      _apiKeyViewModelProvider = apiKeyViewModelProvider;
      SubscribeToExchangeLoadingStatus();
   }

   private void SubscribeToExchangeLoadingStatus()
   {
      _apiKeyViewModelProvider.AllApiKeys.Connect()
      .Subscribe(_ => UpdateLastLoadedItems())
      .DisposeWith(_disposables);
   }

   private void UpdateLastLoadedItems()
   {
      // Keys still NotLoaded are dropped, so only keys that started loading or finished can affect
      // the icon.
      List<ApiKeyWithExchange> loadedApiKeys = [.. _apiKeyViewModelProvider.AllApiKeys.Items.Where(x => x.LoadedStatus != SWExchangeLoadingStatus.NotLoaded)];
      if (loadedApiKeys != null && loadedApiKeys.Count > 0)
      {
         // Takes the status of the key whose GetPriority is largest, so the most important status
         // among the loaded keys is the one shown.
         LoadingStatus = loadedApiKeys.MaxBy(x => x.LoadedStatus.GetPriority())?.LoadedStatus ?? SWExchangeLoadingStatus.Completed;
         ShowStatusIcon = true;
      }
      else
      {
         // With no key past NotLoaded, the icon is hidden and the status is reset.
         LoadingStatus = SWExchangeLoadingStatus.NotLoaded;
         ShowStatusIcon = false;
      }
   }


   public void Dispose()
   {
      _disposables.Dispose();
   }
}
