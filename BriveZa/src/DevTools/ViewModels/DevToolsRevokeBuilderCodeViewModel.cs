/*
 * Lets a developer choose a loaded exchange key and revoke its integrator, with Lighter as the
 * only exchange on offer. UpdateKeys reloads the keys from _subWay and filters them by
 * SelectedExchange. It keeps the current key if its UniqueId is still present, otherwise selects
 * the first match, or null when there is none. Changing the exchange runs UpdateKeys again through
 * the generated change hook.
 */
using System.Collections.ObjectModel;
using AvaloniaEdit.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Engine.Exchanges.Lighter;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.DevTools;
using MITEVEX.WebService.Models;

namespace BriveZa.DevTools.ViewModels;

[DevToolName("Revoke Builder Code")]
public partial class DevToolsRevokeBuilderCodeViewModel : DevToolViewModelBase
{
    private readonly ISubWay _subWay;
    private List<ISWExchange> _keys = [];
    private ILogger _logger;

    [ObservableProperty]
    private ExchangeName _selectedExchange;

    [ObservableProperty]
    private ISWExchange? _selectedKey;

    public ObservableCollection<ISWExchange> KeysMatchingExchange { get; set; } = [];
    public List<ExchangeName> AvailableExchanges { get; set; } =
    [
        ExchangeName.Lighter
    ];

    public DevToolsRevokeBuilderCodeViewModel(
        ILogger logger,
        ISubWay subWay)
        : base(null)
    {
        _subWay = subWay;
        _logger = logger;

        // The hook fires only when the value actually changes, so UpdateKeys is also called
        // directly below.
        SelectedExchange = AvailableExchanges.First();

        UpdateKeys();
    }

    [RelayCommand]
    public async Task Revoke()
    {
        try
        {
            if (SelectedKey == null)
            {
                return;
            }

            // Only Lighter keys are revoked; a selected key of any other type leaves the command
            // doing nothing.
            if (SelectedKey is LighterSWExchange le)
            {
                await le.RevokeIntegrator();
            }
        }
        catch (Exception ex)
        {
            await _logger.Error(ex, nameof(Revoke));
        }
    }

    [RelayCommand]
    public void UpdateKeys()
    {
        try
        {
            _keys = _subWay.GetLoadedSWExchanges();
            KeysMatchingExchange.Clear();
            KeysMatchingExchange.AddRange(_keys.Where(x => x.IBob.ExchangeName == SelectedExchange));

            if (KeysMatchingExchange.Count == 0)
            {
                SelectedKey = null;
                return;
            }

            // A null selection is compared as an empty string against each key's UniqueId.
            if (!KeysMatchingExchange.Any(x => x.SWExchangeInfo.KeyDTO.UniqueId == (SelectedKey?.SWExchangeInfo.KeyDTO.UniqueId ?? string.Empty)))
            {
                SelectedKey = KeysMatchingExchange.First();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, nameof(UpdateKeys));
        }
    }

    partial void OnSelectedExchangeChanged(ExchangeName oldValue, ExchangeName newValue)
    {
        UpdateKeys();
    }
}
