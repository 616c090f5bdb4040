/*
 * Shows recently used key files in a flat grid and opens one, either from the single selected grid
 * row or from a file picker. Both commands lead into OpenKeyFile. It refuses to continue while any
 * API key in the shared source is in a loaded state. Otherwise it opens the file directly, or
 * keeps showing a password dialog until TryOpenKeyFile succeeds or the user cancels. CanOpen
 * follows whether exactly one row is selected, driven by a SelectionChanged handler that has to be
 * moved to whatever selection model the grid source currently exposes. UpdateObservableProperties
 * rebuilds the grid from the manager's recent-files list and rewires that handler, and Dispose
 * detaches it.
 */
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using TreeDataGridCore;
using TreeDataGridCore.Models;
using Avalonia.Controls.Selection;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager;

public partial class KeyFileOpenViewModel : ViewModelBase, IDisposable
{
    private readonly IKeyFileManager _keyFileManager;
    private readonly ApiKeyWithExchangeSource _apiKeyWithExchangeSource;
    private readonly KeyFileViewModel _keyFileViewModel;

    public FlatTreeDataGridSource<RecentFileDTO> RecentKeyFiles { get; private set; }

    /// <summary>
    /// The selection model the handler is currently attached to, kept so the handler can be
    /// detached when the grid exposes a different model or on dispose.
    /// </summary>
    private ITreeDataGridRowSelectionModel<RecentFileDTO>? _rowSelection;

    /// <summary>
    /// Subscription watching RecentKeyFiles.RowSelection; it is replaced each time the grid source
    /// is rebuilt.
    /// </summary>
    private IDisposable? RowSelectionSubscription;

    /// <summary>
    /// True only while exactly one recent-file row is selected; it is reset to false whenever the
    /// selection model itself changes.
    /// </summary>
    [ObservableProperty]
    public partial bool CanOpen { get; private set; }

    public KeyFileOpenViewModel(IKeyFileManager keyFileManager, ApiKeyWithExchangeSource apiKeyWithExchangeSource, KeyFileViewModel keyFileViewModel)
    {
        _keyFileManager = keyFileManager;
        _apiKeyWithExchangeSource = apiKeyWithExchangeSource;
        _keyFileViewModel = keyFileViewModel;

        RecentKeyFiles = new FlatTreeDataGridSource<RecentFileDTO>(_keyFileManager.GetRecentFiles())
        {
            Columns =
            {
                new TextColumn<RecentFileDTO, string>("Name", x => x.Name),
                new TextColumn<RecentFileDTO, string>("", x => x.FullPath),
                new TextColumn<RecentFileDTO, DateTime>("Account Name", x => x.DateModified),
            },
        };

        // WhenAnyValue emits the current RowSelection at once and again on each change, so the
        // handler is moved off the old model and onto the new one. CanOpen is cleared because no
        // SelectionChanged has been seen yet for the new model.
        RowSelectionSubscription = RecentKeyFiles.WhenAnyValue(x => x.RowSelection)
            .Do(x =>
            {
                _rowSelection?.SelectionChanged -= OnSelectionChanged;
                _rowSelection = x;
                CanOpen = false;
                _rowSelection?.SelectionChanged += OnSelectionChanged;
            })
            .Subscribe();
    }

    private void OnSelectionChanged(object? sender, TreeSelectionModelSelectionChangedEventArgs<RecentFileDTO> e)
    {
        // Zero rows or several rows both disable opening; for example, two selected rows give
        // CanOpen false.
        if (e.SelectedItems.Count == 1)
        {
            CanOpen = true;
            return;
        }

        CanOpen = false;
    }

    /// <summary>
    /// Rebuilds the grid from a fresh GetRecentFiles call. The handler is detached from the old
    /// source's selection, and the old subscription is disposed, before a new subscription attaches
    /// to the new source.
    /// </summary>
    public void UpdateObservableProperties()
    {
        if (RecentKeyFiles.RowSelection != null)
        {
            RecentKeyFiles.RowSelection.SelectionChanged -= OnSelectionChanged;
        }

        RecentKeyFiles = new FlatTreeDataGridSource<RecentFileDTO>(_keyFileManager.GetRecentFiles())
        {
            Columns =
            {
                new TextColumn<RecentFileDTO, string>("Name", x => x.Name),
                new TextColumn<RecentFileDTO, string>("", x => x.FullPath),
                new TextColumn<RecentFileDTO, DateTime>("Account Name", x => x.DateModified),
            },
        };

        RowSelectionSubscription?.Dispose();

        RowSelectionSubscription = RecentKeyFiles.WhenAnyValue(x => x.RowSelection)
            .Do(x =>
            {
                _rowSelection?.SelectionChanged -= OnSelectionChanged;
                _rowSelection = x;
                CanOpen = false;
                _rowSelection?.SelectionChanged += OnSelectionChanged;
            })
            .Subscribe();
    }

    [RelayCommand]
    private async Task OpenKeyFileFromDTO(RecentFileDTO recentFile)
    {
        try
        {
            // Reads the grid's current selection rather than the command parameter; anything other
            // than exactly one selected item does nothing.
            var items = RecentKeyFiles.RowSelection?.SelectedItems;

            if (items?.Count == 1)
            {
                var item = items.First();
                if (item != null)
                    await OpenKeyFile(item.FullPath);
            }
        }
        catch (Exception ex)
        {
            // Errors from opening are logged through the UI logger instead of being rethrown out
            // of the command.
            await GlobalServices.Logger.Error_UI(ex, "OpenKeyFileFromDTO");
        }
    }

    [RelayCommand]
    private async Task OpenKeyFileFromDialog()
    {
        try
        {
            var picker = GetService<IFileDialog>();
            if (picker == null)
                return;

            // The returned path goes straight to OpenKeyFile, which returns early on a null, empty
            // or whitespace path.
            var filePath = await picker.OpenFilePickerAsync("Open Key File", "keys");

            await OpenKeyFile(filePath);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, "OpenKeyFileFromDialog");
        }
    }

    private async Task OpenKeyFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        // Prevent loading multiple key files. Only one key file at a time
        if (_apiKeyWithExchangeSource.AllApiKeys.Items.Any(x => x.LoadedStatus != SWExchangeLoadingStatus.Unloaded))
        {
            // Any key whose LoadedStatus is not Unloaded blocks the open. The message is shown
            // only when a local overlay service is available, but the warning is logged and the
            // method returns either way.
            var unloadDialogService = GetService<IOverlayDialogService>(OverlayScope.Local);
            if (unloadDialogService is not null)
            {
                await unloadDialogService
                    .ShowMessage(
                        "Unload key to continue",
                        "Must unload all keys before opening a new key file.",
                        "OK");
            }
            await GlobalServices.Logger.Warn("Must unload all keys before opening a new key file.");
            return;
        }

        // For a password-protected file, the dialog path runs only when a local overlay service
        // exists; otherwise nothing is opened.
        if (_keyFileManager.DoesFileHavePassword(filePath))
        {
            var dialogService = GetService<IOverlayDialogService>(OverlayScope.Local);
            if (dialogService is not null)
            {
                var passwordInput = new KeyFileSetRemovePasswordViewModel(_keyFileManager, false);

                try
                {
                    // A first attempt is made with a null password before the user is asked for
                    // anything.
                    var opened = await _keyFileManager.TryOpenKeyFile(filePath, null);

                    // Each pass shows the password dialog. Any result other than OK breaks out and
                    // leaves the file unopened. A wrong password reports a validation failure on
                    // the same dialog view model and repeats the loop. A correct one navigates
                    // back to the info page and ends the loop.
                    while (!opened)
                    {
                        var result = await dialogService
                            .ShowMessage("Enter Password", passwordInput, "OK", null, "Cancel");

                        if (result != DialogResult.OK)
                            break;

                        opened = await _keyFileManager.TryOpenKeyFile(filePath, passwordInput.PasswordInput);

                        if (!opened)
                        {
                            passwordInput.ReportValidationFailure();
                        }
                        else
                        {
                            _keyFileViewModel.NavigateBackToInfoPage();
                        }
                    }
                }
                finally
                {
                    // The password view model is disposed whether the loop ends by success, by
                    // cancel or by an exception.
                    passwordInput.Dispose();
                }
            }
        }
        else
        {
            // A file without a password is opened directly, and the view then navigates back to
            // the info page.
            await _keyFileManager.OpenKeyFile(filePath);
            _keyFileViewModel.NavigateBackToInfoPage();
        }
    }

    /// <summary>
    /// Detaches the handler from the last tracked selection model and stops the RowSelection
    /// subscription.
    /// </summary>
    public void Dispose()
    {
        if (_rowSelection != null)
        {
            _rowSelection.SelectionChanged -= OnSelectionChanged;
        }

        _rowSelection = null;
        RowSelectionSubscription?.Dispose();
    }
}
