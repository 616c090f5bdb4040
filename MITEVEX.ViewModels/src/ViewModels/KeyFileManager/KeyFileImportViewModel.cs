/*
 * Lets the user pick another key file, lists its API keys in a multi-select grid, and imports the
 * selected ones. Each row is marked by whether its key is already in the currently loaded file.
 * PopulateKeysToImportFromFile must run first: it stores the path and, for protected files, the
 * password that ImportSelected later passes to the key file manager. Errors go to Logger.Error_UI,
 * and user messages go to an overlay dialog service when one resolves.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using System.Collections.ObjectModel;
using TreeDataGridCore;
using TreeDataGridCore.Models;
using static MITEVEX.Utilities.GlobalServices;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager;

public partial class KeyFileImportViewModel: ViewModelBase
{
    private readonly IKeyFileManager _keyFileManager;
    /// <summary>
    /// Set only when the chosen file is password protected, so ImportSelected can reopen that file
    /// with the same password.
    /// </summary>
    private string? _importFromFilePassword;
    
    [ObservableProperty]
    private string? _openedFilePath;

    /// <summary>
    /// Backing collection observed by the grid source, which is rebuilt on each file pick.
    /// </summary>
    private ObservableCollection<ImportKeyViewModelItem> _importKeys { get; init; } = new ObservableCollection<ImportKeyViewModelItem>();
    public FlatTreeDataGridSource<ImportKeyViewModelItem> ImportKeys { get; }

    public KeyFileImportViewModel(IKeyFileManager keyFileManager)
    {
        _keyFileManager = keyFileManager;
        ImportKeys = new FlatTreeDataGridSource<ImportKeyViewModelItem>(_importKeys)
        {
            Columns =
            {
                new TextColumn<ImportKeyViewModelItem, string>("Exchange", x => x.ExchangeNameStr),
                new TextColumn<ImportKeyViewModelItem, string>("Site", x => x.SiteStr),
                new TextColumn<ImportKeyViewModelItem, string>("Account Name", x => x.KeyDTO.AccountName),
                new CheckBoxColumn<ImportKeyViewModelItem>("Key already in file", x => x.Exists)
            }
        };
        // Multi-select lets several keys be imported in one call.
        ImportKeys.RowSelection!.SingleSelect = false;
    }


    [RelayCommand]
    private async Task ImportSelected()
    {
        try
        {
            var selectedItems = ImportKeys.RowSelection!.SelectedItems.ToList();

            if (selectedItems.Count > 0 && OpenedFilePath != null)
            {
                // Keys are identified to the manager by UniqueId, and a null row maps to an empty
                // string. A false result shows the partial-import message below.
                bool result = await _keyFileManager.ImportKeys(OpenedFilePath, 
                    selectedItems.Select(x => x?.KeyDTO.UniqueId ?? "").ToList(), 
                    _importFromFilePassword);
                ImportKeys.RowSelection!.Clear();
                
                //Refresh whether keys in file already
                List<ApiKeyDTO> keysInOpenFile = _keyFileManager.GetApiKeyDTOs();
                // Every row is rechecked against the loaded file, not just the imported ones, so a
                // partial import still shows which keys landed.
                foreach (var key in _importKeys)
                {
                    key.Exists = keysInOpenFile.Any(x => x.UniqueId == key.KeyDTO.UniqueId);
                }
                
                if (!result)
                {
                    var overlayService = GetService<IOverlayDialogService>(OverlayScope.View);
                    if (overlayService != null)
                    {
                        await overlayService.ShowMessage(null,
                            "There was an issue during the import process. Not all keys imported. Check logs for details.",
                            "OK");
                    }
                }
            }
            else
            {
                // Also reached when no file has been opened yet, because OpenedFilePath is still
                // null then.
                var overlayService = GetService<IOverlayDialogService>(OverlayScope.View);
                if (overlayService != null)
                {
                    await overlayService.ShowMessage(null, "No keys to import selected", "OK");
                }
            }
        }
        catch (Exception ex)
        {
            await Logger.Error_UI(ex);
        }
    }
    
    
    [RelayCommand]
    private async Task PopulateKeysToImportFromFile()
    {
        try
        {
            IFileDialog? fileService = GetService<IFileDialog>();

            if (fileService == null)
            {
                return;
            }
            
            string? path = await fileService.OpenFilePickerAsync("Open Key File", "keys");
            if (path == null)
            {
                return;
            }
            
            // Snapshot of the loaded file's keys, taken before the list is rebuilt and used for
            // each row's Exists flag.
            List<ApiKeyDTO> dtosInOpenFile = _keyFileManager.GetApiKeyDTOs();
            
            OpenedFilePath = path;
            _importKeys.Clear();
             
            List<ApiKeyDTO>? keys = null;
            // One password view model is reused across retries so ReportValidationFailure marks
            // the same input the user retypes into.
            KeyFileSetRemovePasswordViewModel passwordInput = new KeyFileSetRemovePasswordViewModel(_keyFileManager, false);
            
            // Loops until keys are read. An unprotected file finishes in one pass, while for a
            // protected file an SWException reports a validation failure and prompts again.
            // Cancelling returns with the list already cleared and OpenedFilePath already set to
            // the new path.
            while (keys == null)
            {
                try
                {
                    if (!_keyFileManager.DoesFileHavePassword(OpenedFilePath!))
                    {
                        keys = await _keyFileManager.GetKeyDTOsFrom(OpenedFilePath!, null);
                        continue;
                    }
                    
                    DialogResult passwordResult = await DesktopServices.WindowDialogService.ShowDialog(
                        "Import API Keys",
                        passwordInput, 
                        "OK",
                        "Cancel");
                
                    if (passwordResult != DialogResult.Ok)
                    {
                        return;
                    }
                    
                    _importFromFilePassword = passwordInput.PasswordInput ?? "";
                    keys = await _keyFileManager.GetKeyDTOsFrom(OpenedFilePath!, _importFromFilePassword);
                    
                }
                catch (SWException)
                {
                    passwordInput.ReportValidationFailure();
                }
            }
            

            foreach (var key in keys)
            {
                // For example, a key whose UniqueId also appears in the loaded file gets its "Key
                // already in file" box ticked.
                _importKeys.Add(new ImportKeyViewModelItem(key, dtosInOpenFile.Any(x=>x.UniqueId == key.UniqueId)));
            }
        }
        catch (Exception ex)
        {
            await Logger.Error_UI(ex);
        }
    }
}
