/*
 * Hosts the key file panel and the API key grid in tabs and keeps two observable flags in step
 * with the key file manager. The constructor creates both child view models, sets the flags once,
 * then subscribes to the manager's key file change event so later changes update them. Dispose
 * disposes both children and unsubscribes the same handler, so it must be called to release that
 * subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using MITEVEX.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager;

public partial class KeyFileAndApiKeyTableViewModel : ViewModelBase, IDisposable
{
    private readonly IKeyFileManager _keyFileManager;
    
    /// <summary>
    /// Select new API Key tab when a KeyFile is opened or loaded
    /// 0 = KeyFile Tab
    /// 1 = Api Keys Tab
    /// </summary>
    [ObservableProperty]
    public partial int SelectedTab { get; private set; }
    
    [ObservableProperty]
    private bool _isKeyFileOpen = false; 

    public KeyFileViewModel KeyFileViewModel { get; init; }

    public ApiKeyGridViewModel ApiKeyGridViewModel { get; init; }

    public KeyFileAndApiKeyTableViewModel(ApiKeyWithExchangeSource apiKeyWithExchangeSource, 
        DataGridConfigurationManager dataGridConfigurationManager)
    {
        _keyFileManager = apiKeyWithExchangeSource.KeyFileManager;
        KeyFileViewModel = new  KeyFileViewModel(_keyFileManager, apiKeyWithExchangeSource);
        ApiKeyGridViewModel = new ApiKeyGridViewModel(apiKeyWithExchangeSource, 
            dataGridConfigurationManager);
        
        UpdateObservableProperties();
        
        _keyFileManager.SubscribeToOnKeyFileChanged(SWSubscribeType.Subscribe, KeyFileChanged);
    }

    private Task KeyFileChanged(EventArgs args)
    {
        UpdateObservableProperties();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tab 1 (Api Keys) is selected only when a key file is loaded and the manager reports it
    /// validated. A loaded but unvalidated file, or no file, selects tab 0.
    /// </summary>
    private void UpdateObservableProperties()
    {
        IsKeyFileOpen = _keyFileManager.GetLoadedKeyFileProperties() != null;
        SelectedTab = IsKeyFileOpen && _keyFileManager.Validated ? 1 : 0;
    }

    public new void Dispose()
    {
        KeyFileViewModel.Dispose();
        ApiKeyGridViewModel.Dispose();
        _keyFileManager.SubscribeToOnKeyFileChanged(SWSubscribeType.Unsubscribe, KeyFileChanged);
    }
}
