/*
 * Each public interceptor returns an observable of one or more view-model property values,
 * forwarding only the monitored object to a private builder that targets a fixed property. The
 * interceptors ignore the property expressions and caller details passed to them, so the property
 * that is watched is set by the builder and not by the lambda the caller wrote. Most builders pass
 * the object, an expression body, the property name, a flag, the number 5, a getter and a
 * ready-made PropertyObservable fallback to PluginObservationSource.Choose. The three-flag builder
 * instead chooses between a plugin and that fallback for each property itself, then combines the
 * three streams into PropertyValues.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using ReactiveUI.Binding;
using ReactiveUI.Binding.Fallback;
using ReactiveUI.Binding.Observables;
using ReactiveUI.Primitives;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.Watchlist;
using MITEVEX.ViewModels.ViewModels.WalletTransfers;

namespace ReactiveUI.Binding.Generated.Interceptors;

internal static partial class __ReactiveUIGeneratedBindings
{
    /// <summary>
    /// Builds the observable for Coin on a TransferViewModelBase. The getter casts the object back
    /// to TransferViewModelBase, and the fallback casts it to INotifyPropertyChanged, so obj must
    /// be of both types or a cast fails at runtime.
    /// </summary>
    private static IObservable<CoinViewModel> __WhenAnyValue_7FFFC6735E991E1A(TransferViewModelBase obj)
    {
        // The typed lambda is built only to take its Body, the member access on Coin, which Choose
        // receives together with the name "Coin". The fallback PropertyObservable is created
        // before Choose runs, so it exists whether or not Choose uses it.
        return PluginObservationSource.Choose((object)obj, ((Expression<System.Func<TransferViewModelBase, CoinViewModel>>)(__e => __e.Coin)).Body, "Coin", false, 5, (System.Func<object, CoinViewModel>)((__o) => (((TransferViewModelBase)__o).Coin)), (IObservable<CoinViewModel>)new PropertyObservable<CoinViewModel>((System.ComponentModel.INotifyPropertyChanged)obj, "Coin", (System.Func<System.ComponentModel.INotifyPropertyChanged, CoinViewModel>)((__o) => (((TransferViewModelBase)(object)__o)).Coin), true));
    }
    /// <summary>
    /// The property1 lambda and the caller-info parameters are never read. The returned stream
    /// tracks FilterSymbol whatever lambda is passed.
    /// </summary>
    internal static IObservable<string> __Intercept_WhenAnyValue_00000D00E3D700C8(this AddWatchlistItemViewModel objectToMonitor, Expression<System.Func<AddWatchlistItemViewModel, string>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_00000D00E3D700C8(objectToMonitor);
    }

    /// <summary>
    /// Same shape as the Coin builder, targeting FilterSymbol on AddWatchlistItemViewModel. The
    /// expression body, the name string and both getters must all name the same property, or the
    /// plugin path and the fallback would watch different members.
    /// </summary>
    private static IObservable<string> __WhenAnyValue_00000D00E3D700C8(AddWatchlistItemViewModel obj)
    {
        return PluginObservationSource.Choose((object)obj, ((Expression<System.Func<AddWatchlistItemViewModel, string>>)(__e => __e.FilterSymbol)).Body, "FilterSymbol", false, 5, (System.Func<object, string>)((__o) => (((AddWatchlistItemViewModel)__o).FilterSymbol)), (IObservable<string>)new PropertyObservable<string>((System.ComponentModel.INotifyPropertyChanged)obj, "FilterSymbol", (System.Func<System.ComponentModel.INotifyPropertyChanged, string>)((__o) => (((AddWatchlistItemViewModel)(object)__o)).FilterSymbol), true));
    }
    /// <summary>
    /// Forwards to the FilterExchange builder and discards every other argument.
    /// </summary>
    internal static IObservable<ExchangeFilterHelper> __Intercept_WhenAnyValue_00000D0136D706B1(this AddWatchlistItemViewModel objectToMonitor, Expression<System.Func<AddWatchlistItemViewModel, ExchangeFilterHelper>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_00000D0136D706B1(objectToMonitor);
    }

    /// <summary>
    /// Observes FilterExchange through the same Choose call pattern, with ExchangeFilterHelper as
    /// the value type.
    /// </summary>
    private static IObservable<ExchangeFilterHelper> __WhenAnyValue_00000D0136D706B1(AddWatchlistItemViewModel obj)
    {
        return PluginObservationSource.Choose((object)obj, ((Expression<System.Func<AddWatchlistItemViewModel, ExchangeFilterHelper>>)(__e => __e.FilterExchange)).Body, "FilterExchange", false, 5, (System.Func<object, ExchangeFilterHelper>)((__o) => (((AddWatchlistItemViewModel)__o).FilterExchange)), (IObservable<ExchangeFilterHelper>)new PropertyObservable<ExchangeFilterHelper>((System.ComponentModel.INotifyPropertyChanged)obj, "FilterExchange", (System.Func<System.ComponentModel.INotifyPropertyChanged, ExchangeFilterHelper>)((__o) => (((AddWatchlistItemViewModel)(object)__o)).FilterExchange), true));
    }
    /// <summary>
    /// Forwards to the FilterInstrumentKind builder. The expression and caller details are dropped.
    /// </summary>
    internal static IObservable<InstrumentKindFilter> __Intercept_WhenAnyValue_00000D013D18CC17(this AddWatchlistItemViewModel objectToMonitor, Expression<System.Func<AddWatchlistItemViewModel, InstrumentKindFilter>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_00000D013D18CC17(objectToMonitor);
    }

    /// <summary>
    /// Observes FilterInstrumentKind the same way, with InstrumentKindFilter as the element type.
    /// </summary>
    private static IObservable<InstrumentKindFilter> __WhenAnyValue_00000D013D18CC17(AddWatchlistItemViewModel obj)
    {
        return PluginObservationSource.Choose((object)obj, ((Expression<System.Func<AddWatchlistItemViewModel, InstrumentKindFilter>>)(__e => __e.FilterInstrumentKind)).Body, "FilterInstrumentKind", false, 5, (System.Func<object, InstrumentKindFilter>)((__o) => (((AddWatchlistItemViewModel)__o).FilterInstrumentKind)), (IObservable<InstrumentKindFilter>)new PropertyObservable<InstrumentKindFilter>((System.ComponentModel.INotifyPropertyChanged)obj, "FilterInstrumentKind", (System.Func<System.ComponentModel.INotifyPropertyChanged, InstrumentKindFilter>)((__o) => (((AddWatchlistItemViewModel)(object)__o)).FilterInstrumentKind), true));
    }
    /// <summary>
    /// Takes three expressions and their argument texts but uses none of them. The result always
    /// combines FilterUSDT, FilterUSDC and FilterOtherCoins in that order.
    /// </summary>
    internal static IObservable<PropertyValues<bool, bool, bool>> __Intercept_WhenAnyValue_00000D01420970E9(this AddWatchlistItemViewModel objectToMonitor, Expression<System.Func<AddWatchlistItemViewModel, bool>> property1, Expression<System.Func<AddWatchlistItemViewModel, bool>> property2, Expression<System.Func<AddWatchlistItemViewModel, bool>> property3, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerArgumentExpression("property2")] string property2Expression = "", [CallerArgumentExpression("property3")] string property3Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_00000D01420970E9(objectToMonitor);
    }

    /// <summary>
    /// Rather than calling Choose, this builder repeats one pattern for each of the three flags. It
    /// builds a fallback, asks ObservationAffinityChecker for a plugin with the same 5 and false
    /// arguments the other builders pass to Choose, and keeps whichever observable applies.
    /// </summary>
    private static IObservable<PropertyValues<bool, bool, bool>> __WhenAnyValue_00000D01420970E9(AddWatchlistItemViewModel obj)
    {
        // The fallback is constructed before the plugin lookup, so it is created even when a
        // plugin is found and it goes unused.
        PropertyObservable<bool> usdtFallback = new PropertyObservable<bool>((System.ComponentModel.INotifyPropertyChanged)obj, "FilterUSDT", (System.Func<System.ComponentModel.INotifyPropertyChanged, bool>)((__o) => (((AddWatchlistItemViewModel)(object)__o).FilterUSDT)), true);
        // The lookup is keyed on the static type AddWatchlistItemViewModel and the property name.
        // It does not use the runtime type of obj.
        ICreatesObservableForProperty usdtPlugin = ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(AddWatchlistItemViewModel), "FilterUSDT", 5, false);
        IObservable<bool> usdtObservable;
        // A non-null plugin wins. Otherwise the PropertyObservable built above is used.
        if ((object)usdtPlugin is not null)
        {
            // The plugin observable gets the object, the FilterUSDT member-access body, the name
            // and a getter, so it can read the current value itself.
            usdtObservable = new PluginPropertyObservable<bool>(usdtPlugin, (object)obj, ((Expression<System.Func<AddWatchlistItemViewModel, bool>>)(__e => __e.FilterUSDT)).Body, "FilterUSDT", (System.Func<object, bool>)((__o) => (((AddWatchlistItemViewModel)__o).FilterUSDT)), false, true);
        }
        else
        {
            usdtObservable = usdtFallback;
        }

        // The USDC flag repeats the USDT steps exactly, with only the property name and getter
        // changed.
        PropertyObservable<bool> usdcFallback = new PropertyObservable<bool>((System.ComponentModel.INotifyPropertyChanged)obj, "FilterUSDC", (System.Func<System.ComponentModel.INotifyPropertyChanged, bool>)((__o) => (((AddWatchlistItemViewModel)(object)__o).FilterUSDC)), true);
        ICreatesObservableForProperty usdcPlugin = ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(AddWatchlistItemViewModel), "FilterUSDC", 5, false);
        IObservable<bool> usdcObservable;
        if ((object)usdcPlugin is not null)
        {
            usdcObservable = new PluginPropertyObservable<bool>(usdcPlugin, (object)obj, ((Expression<System.Func<AddWatchlistItemViewModel, bool>>)(__e => __e.FilterUSDC)).Body, "FilterUSDC", (System.Func<object, bool>)((__o) => (((AddWatchlistItemViewModel)__o).FilterUSDC)), false, true);
        }
        else
        {
            usdcObservable = usdcFallback;
        }

        // The other-coins flag repeats the same steps once more, for FilterOtherCoins.
        PropertyObservable<bool> otherCoinsFallback = new PropertyObservable<bool>((System.ComponentModel.INotifyPropertyChanged)obj, "FilterOtherCoins", (System.Func<System.ComponentModel.INotifyPropertyChanged, bool>)((__o) => (((AddWatchlistItemViewModel)(object)__o).FilterOtherCoins)), true);
        ICreatesObservableForProperty otherCoinsPlugin = ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(AddWatchlistItemViewModel), "FilterOtherCoins", 5, false);
        IObservable<bool> otherCoinsObservable;
        if ((object)otherCoinsPlugin is not null)
        {
            otherCoinsObservable = new PluginPropertyObservable<bool>(otherCoinsPlugin, (object)obj, ((Expression<System.Func<AddWatchlistItemViewModel, bool>>)(__e => __e.FilterOtherCoins)).Body, "FilterOtherCoins", (System.Func<object, bool>)((__o) => (((AddWatchlistItemViewModel)__o).FilterOtherCoins)), false, true);
        }
        else
        {
            otherCoinsObservable = otherCoinsFallback;
        }

        // The selector packs the three latest values in argument order. For example, USDT true,
        // USDC false and other coins false give PropertyValues(true, false, false). If USDC then
        // becomes true, the next value is (true, true, false).
        return LinqExtensions.CombineLatest(usdtObservable, usdcObservable, otherCoinsObservable, ((bool p1, bool p2, bool p3) => new PropertyValues<bool, bool, bool>(p1, p2, p3)));
    }
    /// <summary>
    /// This has the same signature as the interceptor below and differs only in name. Because the
    /// lambda is ignored, the target is set by which interceptor is bound: this one yields
    /// TradeableExchangesCount.
    /// </summary>
    internal static IObservable<int> __Intercept_WhenAnyValue_00000D0097627DBD(this AddWatchlistItemViewModel objectToMonitor, Expression<System.Func<AddWatchlistItemViewModel, int>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_00000D0097627DBD(objectToMonitor);
    }

    /// <summary>
    /// This one yields LoadedExchangesCount, whatever int-typed lambda the caller passed.
    /// </summary>
    internal static IObservable<int> __Intercept_WhenAnyValue_00000D0138128DDE(this AddWatchlistItemViewModel objectToMonitor, Expression<System.Func<AddWatchlistItemViewModel, int>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_00000D0138128DDE(objectToMonitor);
    }

    /// <summary>
    /// Observes TradeableExchangesCount through Choose, with an int element type and the same flag
    /// and 5 as the other single-property builders.
    /// </summary>
    private static IObservable<int> __WhenAnyValue_00000D0097627DBD(AddWatchlistItemViewModel obj)
    {
        return PluginObservationSource.Choose((object)obj, ((Expression<System.Func<AddWatchlistItemViewModel, int>>)(__e => __e.TradeableExchangesCount)).Body, "TradeableExchangesCount", false, 5, (System.Func<object, int>)((__o) => (((AddWatchlistItemViewModel)__o).TradeableExchangesCount)), (IObservable<int>)new PropertyObservable<int>((System.ComponentModel.INotifyPropertyChanged)obj, "TradeableExchangesCount", (System.Func<System.ComponentModel.INotifyPropertyChanged, int>)((__o) => (((AddWatchlistItemViewModel)(object)__o)).TradeableExchangesCount), true));
    }

    /// <summary>
    /// Observes LoadedExchangesCount the same way. Its name string, expression body and both
    /// getters agree on that one property.
    /// </summary>
    private static IObservable<int> __WhenAnyValue_00000D0138128DDE(AddWatchlistItemViewModel obj)
    {
        return PluginObservationSource.Choose((object)obj, ((Expression<System.Func<AddWatchlistItemViewModel, int>>)(__e => __e.LoadedExchangesCount)).Body, "LoadedExchangesCount", false, 5, (System.Func<object, int>)((__o) => (((AddWatchlistItemViewModel)__o).LoadedExchangesCount)), (IObservable<int>)new PropertyObservable<int>((System.ComponentModel.INotifyPropertyChanged)obj, "LoadedExchangesCount", (System.Func<System.ComponentModel.INotifyPropertyChanged, int>)((__o) => (((AddWatchlistItemViewModel)(object)__o)).LoadedExchangesCount), true));
    }
}
