/*
 * Shows the trading limits and increments of the currently selected instrument as display items,
 * each pairing a value with a currency. The constructor subscribes to the selection service's
 * change stream, and every emission rebuilds all nine items and the contracts flag in
 * UpdateInstrumentInfo. Dispose ends that subscription. When the selection or its instrument is
 * null, every item is rebuilt with a null value and an empty currency, and IsContracts becomes
 * false.
 */
using System;
using System.Reactive.Linq;
using System.Windows.Input;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using MITEVEX.ViewModels.ViewModels.Instruments;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.InstrumentInformation;

public partial class InstrumentInformationViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Subscription to the selection stream, created in the constructor; disposing it stops further
    /// updates.
    /// </summary>
    private readonly IDisposable _disposable;

    /// <summary>
    /// Only UpdateInstrumentInfo sets this and the properties below, through the toolkit-generated
    /// setters that raise change notification.
    /// </summary>
    [ObservableProperty]
    public partial CurrencyValueViewModelItem MaxMarketValue { get; private set; }

    [ObservableProperty]
    public partial CurrencyValueViewModelItem MaxMarketSize { get; private set; }

    [ObservableProperty]
    public partial CurrencyValueViewModelItem MaxLimitValue { get; private set; }

    [ObservableProperty]
    public partial CurrencyValueViewModelItem MaxLimitSize { get; private set; }

    [ObservableProperty]
    public partial CurrencyValueViewModelItem MinOrderValue { get; private set; }

    [ObservableProperty]
    public partial CurrencyValueViewModelItem MinOrderSize { get; private set; }

    [ObservableProperty]
    public partial CurrencyValueViewModelItem PriceIncrement { get; private set; }

    [ObservableProperty]
    public partial CurrencyValueViewModelItem QuantityIncrement { get; private set; }

    [ObservableProperty]
    public partial CurrencyValueViewModelItem ContractValue { get; private set; }

    /// <summary>
    /// True only when the instrument's default quantity currency type is Contracts.
    /// </summary>
    [ObservableProperty]
    public partial bool IsContracts { get; private set; }

    /// <summary>
    /// Taken from the caller and exposed unchanged; nothing in this class executes it.
    /// </summary>
    public ICommand SetQuantityCommand { get; init; }

    public InstrumentInformationViewModel(InstrumentSelectionService dmaSelection, ICommand setQuantityCommand)
    {
        SetQuantityCommand = setQuantityCommand;

        // Do runs the update as a side effect, and the empty Subscribe activates the pipeline;
        // x?.Instrument passes null on when the emitted selection is null.
        _disposable = dmaSelection.SelectedInstrumentChanged
            .Do(x => UpdateInstrumentInfo(x?.Instrument))
            .Subscribe();
    }

    private void UpdateInstrumentInfo(SWInstrumentDTO? instrument)
    {
        // Each currency falls back to an empty string so that a missing instrument still yields
        // valid items.
        var quantityCurrency = instrument?.GetDefaultQuantityCurrency() ?? string.Empty;
        var priceCurrency = instrument?.QuoteCurrency ?? string.Empty;
        var valueCurrency = instrument?.MaxValueCurrency ?? string.Empty;
        var minValueCurrency = instrument?.MinValueCurrency ?? string.Empty;
        var multiplierCurrency = instrument?.GetMultiplierCurrency() ?? string.Empty;

        // Maximum market and limit values share MaxValueCurrency, and all size and quantity-step
        // items share the default quantity currency; only the minimum value, the price step and
        // the multiplier use their own currencies.
        MaxMarketValue = new CurrencyValueViewModelItem(instrument?.MaxValueMarket, valueCurrency);
        MaxMarketSize = new CurrencyValueViewModelItem(instrument?.MaxQuantityMarket, quantityCurrency);
        MaxLimitValue = new CurrencyValueViewModelItem(instrument?.MaxValueLimit, valueCurrency);
        MaxLimitSize = new CurrencyValueViewModelItem(instrument?.MaxQuantityLimit, quantityCurrency);
        MinOrderValue = new CurrencyValueViewModelItem(instrument?.MinValue, minValueCurrency);
        MinOrderSize = new CurrencyValueViewModelItem(instrument?.MinQuantity, quantityCurrency);
        PriceIncrement = new CurrencyValueViewModelItem(instrument?.PriceStepSize, priceCurrency);
        QuantityIncrement = new CurrencyValueViewModelItem(instrument?.QuantityStepSize, quantityCurrency);
        ContractValue = new CurrencyValueViewModelItem(instrument?.Multiplier, multiplierCurrency);

        // With no instrument the comparison is null against Contracts, which gives false.
        IsContracts = instrument?.DefaultQuantityCurrencyType == CurrencyType.Contracts;
    }

    public void Dispose()
    {
        _disposable?.Dispose();
    }
}
