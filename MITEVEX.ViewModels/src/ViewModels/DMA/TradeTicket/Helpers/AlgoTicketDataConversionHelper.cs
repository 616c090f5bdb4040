/*
 * Keeps a trade-ticket parameter in step between a default currency and an alternate one, using
 * the conversions and prices that the ticket data provides. Four reactive subscriptions watch the
 * selected currency and the three values. Each change calls the abstract SyncValues with the
 * currency the change came from, then copies the value into ValueInSelectedCurrency if that
 * currency is the selected one. Subclasses call InitClipSize or InitChaseDistance to set
 * currencies and steps, and route SyncValues to SyncClipSizeValues or SyncChaseDistance, both of
 * which share the _changing guard.
 */
using System.Reactive.Linq;
using ReactiveUI.Binding;

using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;

public abstract partial class AlgoTicketDataConversionHelper : AlgoParameterConversionHelperBase
{
    [ObservableProperty] public partial bool IsParameterValid { get; set; } = true;
    [ObservableProperty] public partial TicketDataViewModel TicketData { get; set; }

    protected AlgoTicketDataConversionHelper(TicketDataViewModel ticketData)
    {
        TicketData = ticketData;

        // On a currency switch, SwitchCurrencies first resyncs from the other side, then the value
        // for the new selection is copied into ValueInSelectedCurrency.
        this.WhenAnyValue(x => x.SelectedCurrency)
            .Select(async x => await SwitchCurrencies())
            .Select(_ => GetValueInSelectedCurrency())
            .Do(x => UpdateValueInSelectedCurrency(SelectedCurrency, x))
            .Subscribe();

        this.WhenAnyValue(x => x.ValueInSelectedCurrency)
            .Select(async x => await SyncValues(SelectedCurrency, x))
            .Do(x => UpdateValueInSelectedCurrency(SelectedCurrency, ValueInSelectedCurrency))
            .Subscribe();

        // Any new default-currency value resets IsParameterValid to true before syncing.
        this.WhenAnyValue(x => x.ValueInDefaultCurrency)
            .Do(_ => IsParameterValid = true)
            .Select(async x => await SyncValues(DefaultCurrency, x))
            .Do(x => UpdateValueInSelectedCurrency(DefaultCurrency, ValueInDefaultCurrency))
            .Subscribe();

        this.WhenAnyValue(x => x.ValueInAlternateCurrency)
            .Select(async x => await SyncValues(AlternateCurrency, x))
            .Do(x => UpdateValueInSelectedCurrency(AlternateCurrency, ValueInAlternateCurrency))
            .Subscribe();
    }

    /// <summary>
    /// Returns a signed quantity. A null value counts as 0, and a sell negates it, so 5 becomes -5.
    /// </summary>
    public decimal GetClipSizeToTrade()
    {
        var result = ValueInDefaultCurrency ?? 0;
        if (TicketData.SelectedBuySell == BuySell.Sell) result = -1 * result;

        return result;
    }

    protected void InitClipSize(TicketDataViewModel ticketData)
    {
        IncrementSizeDefaultCurrency = ticketData.IncrementSizeDefault;
        IncrementSizeAlternateCurrency = 0.01m;

        // Read before DefaultCurrency is overwritten. It is true when the selection was the old
        // default, including both being null on the first call, so the selection then follows the
        // new default; otherwise the old selection is kept.
        var changeActiveCurrency = DefaultCurrency == SelectedCurrency;

        DefaultCurrency = ticketData.CurrencyDefault;
        AlternateCurrency = ticketData.GetCurrencyFromType(CurrencyType.Percentage);

        SelectedCurrency = changeActiveCurrency ? DefaultCurrency : SelectedCurrency;
    }

    protected void InitChaseDistance(TicketDataViewModel ticketData)
    {
        IncrementSizeDefaultCurrency = ticketData.IncrementsSizePrice;
        IncrementSizeAlternateCurrency = 0.01m;

        DefaultCurrency = ticketData.SelectedInstrument?.Instrument?.QuoteCurrency ?? "";
        // The default is the instrument's quote currency, or an empty string if there is none, and
        // the selection is always reset to it.
        AlternateCurrency = "bps";

        SelectedCurrency = DefaultCurrency;
    }

    protected async Task SyncChaseDistance(string fromCurrency, decimal? fromValue)
    {
        if (_changing) return;

        try
        {
            _changing = true;

            decimal? rawChaseDistanceInQuoteCurrency = null;

            var priceResult = await TicketData.GetPriceForValidation();
            var currentPrice = priceResult.price;

            // Without a nonzero price, basis points cannot be converted, so both values stay
            // unchanged.
            if (!currentPrice.HasValue || currentPrice.Value == 0) return;

            if (fromCurrency == DefaultCurrency)
            {
                if (!fromValue.HasValue) return;
                rawChaseDistanceInQuoteCurrency = fromValue;
            }
            else if (fromCurrency == AlternateCurrency)
            {
                if (!currentPrice.HasValue) return;
                // Converts basis points to quote currency: 25 bps at price 200 gives 25 / 10000 *
                // 200 = 0.5.
                rawChaseDistanceInQuoteCurrency = fromValue / 10000m * currentPrice;
            }

            // A fromCurrency that matches neither currency ends here.
            if (!rawChaseDistanceInQuoteCurrency.HasValue) return;

            var step = IncrementSizeDefaultCurrency ?? 1m;
            var newDefaultCurrencyValue = NumberUtils.RoundToNearestValue(rawChaseDistanceInQuoteCurrency.Value, step);
            // A distance that rounds to 0 is raised to one step, so the stored chase distance is
            // never zero.
            if (newDefaultCurrencyValue == 0) newDefaultCurrencyValue = step;

            // Derives basis points back from the rounded quote value: 0.5 at price 200 gives 0.5 /
            // 200 * 10000 = 25.
            var newCalculatedAlternateValue = newDefaultCurrencyValue / currentPrice * 10000m;
            var roundedAlternateValue = NumberUtils.RoundToNearestValue(
                newCalculatedAlternateValue,
                IncrementSizeAlternateCurrency ?? 0.01m
            );

            // Written while _changing is set, so the syncs these writes trigger return early.
            ValueInDefaultCurrency = newDefaultCurrencyValue;
            ValueInAlternateCurrency = roundedAlternateValue;
        }
        finally
        {
            _changing = false;
        }
    }

    protected Task SyncClipSizeValues(string fromCurrency, decimal? fromValue)
    {
        // With no instrument or an empty currency, nothing is converted and both values are left
        // as they are.
        if (TicketData.SelectedInstrument == null)
            return Task.CompletedTask;

        if (string.IsNullOrEmpty(fromCurrency))
            return Task.CompletedTask;

        var fromCurrencyType = TicketData.GetTypeFromCurrency(fromCurrency);
        return SyncClipSizeValuesInternal(fromCurrencyType, fromValue);
    }


    private async Task SyncClipSizeValuesInternal(CurrencyType fromCurrency, decimal? fromValue)
    {
        if (_changing) return;

        try
        {
            _changing = true;

            // Maps the source type back to a currency and compares it with the ticket default to
            // decide which side the user edited.
            var isDefault = TicketData.CurrencyDefault == TicketData.GetCurrencyFromType(fromCurrency);
            var rawClipSizeInDefaultCurrency =
                (await TicketData.ConvertCurrency(fromCurrency, TicketData.CurrencyTypeDefault, fromValue)).ReturnedValue;
            var rawClipSizeInAlternateCurrency =
                (await TicketData.ConvertCurrency(fromCurrency, CurrencyType.Percentage, fromValue)).ReturnedValue;


            decimal? newDefaultValue = null;
            decimal? newAlternateValue = null;

            // Only the converted side is rounded to its step, and the edited side keeps its raw
            // converted value.
            if (isDefault)
            {
                newAlternateValue = rawClipSizeInAlternateCurrency.HasValue
                    ? NumberUtils.RoundToNearestValue(rawClipSizeInAlternateCurrency, IncrementSizeAlternateCurrency ?? 0.01m)
                    : null;
                newDefaultValue = rawClipSizeInDefaultCurrency;
            }
            else if (!isDefault && rawClipSizeInAlternateCurrency.HasValue)
            {
                newDefaultValue =
                    NumberUtils.RoundToNearestValue(rawClipSizeInDefaultCurrency, IncrementSizeDefaultCurrency ?? 1m);
                newAlternateValue = rawClipSizeInAlternateCurrency;
            }

            ValueInDefaultCurrency = newDefaultValue;
            ValueInAlternateCurrency = newAlternateValue;
        }
        finally
        {
            _changing = false;
        }
    }

    /// <summary>
    /// Copies a value only when it belongs to the currently selected currency.
    /// </summary>
    private void UpdateValueInSelectedCurrency(string fromCurrency, decimal? fromValue)
    {
        if (fromCurrency != SelectedCurrency) return;

        ValueInSelectedCurrency = fromValue;
    }

    private decimal? GetValueInSelectedCurrency()
    {
        // Any selection other than the default reads the alternate value.
        return SelectedCurrency == DefaultCurrency ? ValueInDefaultCurrency : ValueInAlternateCurrency;
    }

    private async Task SwitchCurrencies()
    {
        // The target is the currency not currently selected, so the resync treats
        // ValueInSelectedCurrency, which still holds the previous selection's value, as being in
        // that currency.
        var switchToCurrency = SelectedCurrency == DefaultCurrency ? AlternateCurrency : DefaultCurrency;
        await SyncValues(switchToCurrency, ValueInSelectedCurrency);
        ValueInSelectedCurrency = SelectedCurrency == DefaultCurrency ? ValueInDefaultCurrency : ValueInAlternateCurrency;
    }
}
