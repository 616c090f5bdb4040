/*
 * Row view model for a virtualized grid of CoinGecko market coins keyed by a string id.
 * ApplyPresentationCore copies each column's projected value from a row presentation into a
 * read-only property. It uses column descriptors cached once from the coin picker grid metadata.
 * The Observe methods expose each of those properties as an observable that reads the current
 * value back through this type.
 */
using System;
using ReactiveUI.Binding.Observables;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.CustomBalances;

public sealed class CoinGeckoMarketCoinViewModel : VirtualizedRowViewModel<CoinGeckoMarketCoin, string>
{
    public IObservable<string> ObserveId()
    {
        // Each call builds a new observable tied to this instance and the property name, and its
        // selector casts the source back to this view model to read the value.
        return new PropertyObservable<string>(this, nameof(Id), source => ((CoinGeckoMarketCoinViewModel)source).Id, true);
    }

    public IObservable<int?> ObserveRank()
    {
        return new PropertyObservable<int?>(this, nameof(Rank), source => ((CoinGeckoMarketCoinViewModel)source).Rank, true);
    }

    public IObservable<CoinGeckoCoinIdentityValue> ObserveCoin()
    {
        return new PropertyObservable<CoinGeckoCoinIdentityValue>(this, nameof(Coin), source => ((CoinGeckoMarketCoinViewModel)source).Coin, true);
    }

    public IObservable<decimal?> ObserveChange()
    {
        return new PropertyObservable<decimal?>(this, nameof(Change), source => ((CoinGeckoMarketCoinViewModel)source).Change, true);
    }

    public IObservable<CurrencyValue> ObserveVolume()
    {
        return new PropertyObservable<CurrencyValue>(this, nameof(Volume), source => ((CoinGeckoMarketCoinViewModel)source).Volume, true);
    }

    public IObservable<CurrencyValue> ObserveMarketCap()
    {
        return new PropertyObservable<CurrencyValue>(this, nameof(MarketCap), source => ((CoinGeckoMarketCoinViewModel)source).MarketCap, true);
    }

    /// <summary>
    /// The base handling runs first and is the only step that receives replacedInstance; all six
    /// properties are then overwritten from the projection.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<CoinGeckoMarketCoin, string> projection, bool replacedInstance)
    {
        base.ApplyPresentationCore(projection, replacedInstance);
        Id = projection.GetProjectedValue<string>(__IdColumn);
        Rank = projection.GetProjectedValue<int?>(__RankColumn);
        Coin = projection.GetProjectedValue<CoinGeckoCoinIdentityValue>(__CoinColumn);
        Change = projection.GetProjectedValue<decimal?>(__ChangeColumn);
        Volume = projection.GetProjectedValue<CurrencyValue>(__VolumeColumn);
        MarketCap = projection.GetProjectedValue<CurrencyValue>(__MarketCapColumn);
    }

    /// <summary>
    /// These descriptors are static, so every row shares them and the metadata is read once per
    /// type rather than once per projection.
    /// </summary>
    static readonly DisplayColumn<CoinGeckoMarketCoin, string, string> __IdColumn = CoinGeckoCoinPickerGridMetadata.Columns.Id;
    static readonly DisplayColumn<CoinGeckoMarketCoin, string, int?> __RankColumn = CoinGeckoCoinPickerGridMetadata.Columns.Rank;
    static readonly DisplayColumn<CoinGeckoMarketCoin, string, CoinGeckoCoinIdentityValue> __CoinColumn = CoinGeckoCoinPickerGridMetadata.Columns.Coin;
    static readonly DisplayColumn<CoinGeckoMarketCoin, string, decimal?> __ChangeColumn = CoinGeckoCoinPickerGridMetadata.Columns.Change;
    static readonly DisplayColumn<CoinGeckoMarketCoin, string, CurrencyValue> __VolumeColumn = CoinGeckoCoinPickerGridMetadata.Columns.Volume;
    static readonly DisplayColumn<CoinGeckoMarketCoin, string, CurrencyValue> __MarketCapColumn = CoinGeckoCoinPickerGridMetadata.Columns.MarketCap;

    /// <summary>
    /// The setters are private and used only by ApplyPresentationCore, so a row holds default
    /// values until its first projection.
    /// </summary>
    public string Id { get; private set; }

    public int? Rank { get; private set; }

    public CoinGeckoCoinIdentityValue Coin { get; private set; }

    public decimal? Change { get; private set; }

    public CurrencyValue Volume { get; private set; }

    public CurrencyValue MarketCap { get; private set; }
}
