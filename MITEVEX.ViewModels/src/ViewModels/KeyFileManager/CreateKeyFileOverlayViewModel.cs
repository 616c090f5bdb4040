/*
 * Opens the API key management window from a command. Each run builds a fresh
 * KeyFileAndApiKeyTableViewModel from the two injected dependencies and shows it as the content of
 * a dialog through DesktopServices.WindowDialogService. The view model is disposed once the dialog
 * call returns or throws, and exceptions go to Logger.Error_UI instead of propagating.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.Services;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using static MITEVEX.Utilities.GlobalServices;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager;

public partial class CreateKeyFileOverlayViewModel : ViewModelBase
{
    private readonly ApiKeyWithExchangeSource _apiKeyViewModelProvider;
    private readonly DataGridConfigurationManager _dataGridConfigurationManager;

    public CreateKeyFileOverlayViewModel(ApiKeyWithExchangeSource apiKeyViewModelProvider, 
        DataGridConfigurationManager dataGridConfigurationManager)
    {
        _apiKeyViewModelProvider = apiKeyViewModelProvider;
        _dataGridConfigurationManager = dataGridConfigurationManager;
    }

    /// <summary>
    /// RelayCommand generates a CreateNewKeyFileCommand property for the view to bind, and this
    /// method is its body.
    /// </summary>
    [RelayCommand]
    private async Task CreateNewKeyFile()
    {
        // Declared outside the try so the finally block can dispose it. It stays null if
        // construction throws, which is why the dispose call is null-conditional.
        KeyFileAndApiKeyTableViewModel? keyFileViewModel = null;
        try
        {
            keyFileViewModel = new KeyFileAndApiKeyTableViewModel(_apiKeyViewModelProvider, _dataGridConfigurationManager);
            await DesktopServices.WindowDialogService
                .ShowDialog(new WindowDialogConfig
                {
                    Title = "API Keys",
                    Content = keyFileViewModel,
                    YesText = "Close",
                    InitialSize = new DialogSize(900, 575),
                    MinimumSize = new DialogSize(700, 400)
                });
        }
        catch (Exception ex)
        {
            await Logger.Error_UI(ex);
        }
        finally { keyFileViewModel?.Dispose(); }
    }
}
