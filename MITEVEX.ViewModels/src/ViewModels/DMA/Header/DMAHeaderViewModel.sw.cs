/*
 * Defines the account-selection item for the DMA header and the header view model itself. The item
 * wraps either an API key or a bare exchange, plus a loading status it turns into an IsLoading
 * flag. The header owns a ticker-information view model and an instrument-selection button. It
 * subscribes in its constructor to the selection service's instrument changes and swaps in a new
 * ticker view model when the instrument differs. Dispose ends that subscription first, then
 * disposes the button and the current ticker view model.
 */
using System;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.ViewModels.DMA.Header;

public partial class AccountSelectionViewModelItem : ObservableObject
{
	public ApiKeyDTO ApiKey { get; private set; }
	public ExchangeName Exchange { get; private set; }
	public string DisplayName { get; private set; }

    [ObservableProperty]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    public partial global::MITEVEX.Models.EngineModels.SWExchangeLoadingStatus LoadingStatus { get; private set; }
	
	public AccountSelectionViewModelItem(ApiKeyDTO apiKey, global::MITEVEX.Models.EngineModels.SWExchangeLoadingStatus loadingStatus)
	{
        Exchange = apiKey.ExchangeName;
		ApiKey = apiKey;
		DisplayName = apiKey.AccountName!;

        Update(loadingStatus);
	}

	/// <summary>
	/// Used when there is no API key, so ApiKey stays null. The label is "No Account" when
	/// accountAware is true and the exchange's friendly name otherwise. The status starts as
	/// Disconnected, so IsLoading starts false.
	/// </summary>
	public AccountSelectionViewModelItem(ExchangeName exchange, bool accountAware)
	{
        Exchange = exchange;
		DisplayName = accountAware ? "No Account" : exchange.ToFriendlyName();
		Update(global::MITEVEX.Models.EngineModels.SWExchangeLoadingStatus.Disconnected);
	}

	/// <summary>
	/// Sets both observable properties together so they always agree. IsLoading is true only for
	/// Loading, Refreshing, Processing and LoadingInstruments; any other status, such as
	/// Disconnected, gives false.
	/// </summary>
	public void Update(global::MITEVEX.Models.EngineModels.SWExchangeLoadingStatus loadingStatus)
	{
		LoadingStatus = loadingStatus;
        IsLoading = loadingStatus is
			global::MITEVEX.Models.EngineModels.SWExchangeLoadingStatus.Loading or
			global::MITEVEX.Models.EngineModels.SWExchangeLoadingStatus.Refreshing or
			global::MITEVEX.Models.EngineModels.SWExchangeLoadingStatus.Processing or
			global::MITEVEX.Models.EngineModels.SWExchangeLoadingStatus.LoadingInstruments;
	}
}

public partial class DMAHeaderViewModel : ViewModelBase, IDisposable
{
    private readonly InstrumentSelectionService _dmaSelection;

    [ObservableProperty]
    public partial TickerInformationViewModel? TickerInformation { get; private set; }

    [ObservableProperty]
    public partial InstrumentSelectionButtonViewModel? InstrumentSelectionButton { get; private set; }

    private readonly global::System.Reactive.Disposables.CompositeDisposable _disposables = [];

    public DMAHeaderViewModel(
        InstrumentSelectionService dmaSelection,
        ApiKeyWithExchangeSource apiKeyWithExchangeSource,
        DataGridConfigurationManager dataGridConfigurationManager,
        DashboardViewModel? dashboard = null
    ) {
        _dmaSelection = dmaSelection;
        // Starts with an empty ticker view model, so the header has content before any selection
        // arrives.
        TickerInformation = new TickerInformationViewModel(null);
        InstrumentSelectionButton = new InstrumentSelectionButtonViewModel(
            _dmaSelection, apiKeyWithExchangeSource, dataGridConfigurationManager, dashboard);

	    // Do runs SelectNewInstrument for each emitted selection. Adding the subscription to
	    // _disposables lets Dispose stop further swaps.
	    _dmaSelection.SelectedInstrumentChanged.Do(x => SelectNewInstrument(x))
		    .Subscribe()
		    .DisposeWith(_disposables);
    }

    private void SelectNewInstrument(InstrumentViewModel instrument)
    {
        // Compares instruments by HashCode, so reselecting the same instrument keeps the existing
        // ticker view model. When both sides have no instrument, both are null and compare equal,
        // so nothing is replaced.
        if (TickerInformation?.Instrument?.Instrument.HashCode == instrument?.Instrument?.HashCode)
            return;
        // The previous ticker view model is disposed before it is replaced.
        TickerInformation?.DisposeAsync();
        TickerInformation = new TickerInformationViewModel(instrument);
    }

    public void Dispose()
    {
        _disposables.Dispose();
        InstrumentSelectionButton!.Dispose();
        TickerInformation?.DisposeAsync();
    }
}
