/*
 * Builds the observables behind WhenAnyValue calls on orderbook, orders and price picker view
 * models. Each call has a pair of methods: an internal extension method with the WhenAnyValue call
 * shape that passes on only the monitored object, and a private method that builds the actual
 * stream. Single-property streams give Choose both the plugin inputs and a ready
 * PropertyObservable based on INotifyPropertyChanged, so the choice between them is made inside
 * Choose. Nested paths such as Buy.Count or Data.CurrentGrouping first pick a source for the outer
 * property with FindHigherAffinityPlugin, then map each outer value through SwitchMapSignal to an
 * observable of the inner property, using a fixed value when the outer value is null. None of
 * these methods stores anything, and each call builds a new chain for the object it is given.
 */
namespace ReactiveUI.Binding.Generated.Interceptors;

internal static partial class __ReactiveUIGeneratedBindings
{

    #region Intercepted Invocations
#nullable disable

    /// <summary>
    /// Produces a PropertyValues holding PriceGrouping, the Count of the Buy side and the Count of
    /// the Sell side of one OrderbookDataViewModel. The three parts are built one after another and
    /// joined only by the CombineLatest at the end. Their order in that call decides which slot of
    /// PropertyValues each value fills, so reordering the sources there silently swaps the values
    /// callers read.
    /// </summary>
    private static System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<decimal?, int, int>> __WhenAnyValue_7FFFC74FF0E74AD0(global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel obj)
    {
        #region Reactive Observable Chain
        // This is the default source for PriceGrouping: a PropertyObservable that reads the
        // property through INotifyPropertyChanged. It is created before the plugin lookup and is
        // left unused when a plugin is found. Its last argument is true here, as for every
        // property at the end of a path in this file. The intermediate links Buy, Sell and Data
        // pass false instead.
        System.IObservable<decimal?> priceGroupingObservable = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<decimal?>((global::System.ComponentModel.INotifyPropertyChanged)obj, "PriceGrouping", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, decimal?>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).PriceGrouping), true);
        // Looks for a plugin with higher affinity for PriceGrouping on OrderbookDataViewModel.
        // Every property in this file passes the same 5 and false, and Choose receives the same
        // pair in its own argument list.
        var priceGroupingPlugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel), "PriceGrouping", 5, false);
        System.IObservable<decimal?> priceGroupingSource;
        // A non-null plugin takes precedence over the default observable built just above.
        if (priceGroupingPlugin != null)
        {
            // The plugin observable gets the body of e => e.PriceGrouping together with an
            // object-typed getter, so the plugin has both the expression and a direct way to read
            // the value. Its last two flags, false and true, are the same for every
            // PluginPropertyObservable in this file.
            priceGroupingSource = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<decimal?>(priceGroupingPlugin, (object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel, decimal?>>)(__e => __e.PriceGrouping)).Body, "PriceGrouping", (global::System.Func<object, decimal?>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).PriceGrouping), false, true);
        }
        else
        {
            // With no plugin, PriceGrouping updates come only from the object's PropertyChanged
            // events.
            priceGroupingSource = priceGroupingObservable;
        }

        // This is the outer link of the Buy.Count path. It tracks which OrderbookSideDataViewModel
        // sits in Buy, not the Count inside it, so a change to Count alone does not pass through
        // here.
        System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel> buyObservable = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel>((global::System.ComponentModel.INotifyPropertyChanged)obj, "Buy", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).Buy), false);
        // Uses the same plugin selection as PriceGrouping, keyed on the Buy property name and the
        // OrderbookDataViewModel type.
        var buyPlugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel), "Buy", 5, false);
        System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel> buySource;
        if (buyPlugin != null)
        {
            // The plugin observable gets the body of e => e.Buy and a getter that casts the object
            // back to OrderbookDataViewModel before reading Buy.
            buySource = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel>(buyPlugin, (object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel>>)(__e => __e.Buy)).Body, "Buy", (global::System.Func<object, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).Buy), false, true);
        }
        else
        {
            // Without a plugin, replacing Buy is seen only through PropertyChanged on the data
            // view model.
            buySource = buyObservable;
        }
        // Each Buy value goes to the static lambda, which returns an observable of that side's
        // Count. A null Buy maps to Observable.Return(0), so a missing side reads as a count of 0
        // instead of leaving this slot without a value. For a non-null side, Choose gets both the
        // plugin inputs and a PropertyObservable on Count. DistinctUntilChanged then drops
        // repeated values: if Buy changes from a side with Count 3 to another side with Count 3,
        // no new value reaches CombineLatest.
        System.IObservable<int> buyCount = ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<int>((System.IObservable<int>)new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel, int>(buySource, static p => p == null ? global::System.Reactive.Linq.Observable.Return<int>(0) : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<int>((object)p, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel, int>>)(__e => __e.Count)).Body, "Count", false, 5, (global::System.Func<object, int>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel)__o).Count), (global::System.IObservable<int>)new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<int>((global::System.ComponentModel.INotifyPropertyChanged)p, "Count", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, int>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel)__o).Count), true))));

        // The Sell path is built exactly like the Buy path. Keep the two in step when changing
        // either one, because CombineLatest treats them as parallel slots.
        System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel> sellObservable = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel>((global::System.ComponentModel.INotifyPropertyChanged)obj, "Sell", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).Sell), false);
        // Plugin lookup for the Sell property name. It is independent of the Buy lookup, so the
        // two sides can end up on different sources.
        var sellPlugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel), "Sell", 5, false);
        System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel> sellSource;
        if (sellPlugin != null)
        {
            // The plugin observable gets the body of e => e.Sell and a getter for Sell.
            sellSource = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel>(sellPlugin, (object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel>>)(__e => __e.Sell)).Body, "Sell", (global::System.Func<object, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).Sell), false, true);
        }
        else
        {
            // Without a plugin, replacing Sell is seen only through PropertyChanged.
            sellSource = sellObservable;
        }
        // As with Buy, a null Sell contributes 0. For example, PriceGrouping 0.5, Buy count 12 and
        // Sell null give PropertyValues(0.5, 12, 0).
        System.IObservable<int> sellCount = ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<int>((System.IObservable<int>)new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel, int>(sellSource, static p => p == null ? global::System.Reactive.Linq.Observable.Return<int>(0) : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<int>((object)p, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel, int>>)(__e => __e.Count)).Body, "Count", false, 5, (global::System.Func<object, int>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel)__o).Count), (global::System.IObservable<int>)new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<int>((global::System.ComponentModel.INotifyPropertyChanged)p, "Count", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, int>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookSideDataViewModel)__o).Count), true))));

        // CombineLatest emits nothing until all three sources have produced a value. After that it
        // builds a new PropertyValues whenever any source emits. For example, after (0.5, 12, 7),
        // a new Sell count of 8 emits (0.5, 12, 8), and the other two slots keep their last
        // values.
        return ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest<decimal?, int, int, global::ReactiveUI.Binding.Reactive.PropertyValues<decimal?, int, int>>(
            priceGroupingSource,
            buyCount,
            sellCount,
            (p1, p2, p3) => new global::ReactiveUI.Binding.Reactive.PropertyValues<decimal?, int, int>(p1, p2, p3)
        );
        #endregion
    }

#nullable restore
    /// <summary>
    /// This method has the call shape of WhenAnyValue with one property expression, plus parameters
    /// for the caller argument text, file and line that the compiler fills in. Only objectToMonitor
    /// is passed on; property1 and the caller values are not used. The property observed is
    /// therefore always Layout, fixed by the target method, whatever expression the call supplies.
    /// </summary>
    internal static System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookLayout> __Intercept_WhenAnyValue_7FFFFB195087A269(this global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookLayout>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) => __WhenAnyValue_7FFFFB195087A269(objectToMonitor);
#nullable disable

    /// <summary>
    /// Stream of OrderbookHeaderViewModel.Layout. Choose receives the object, the expression body,
    /// the property name, false, 5, an object-typed getter, and a ready PropertyObservable whose
    /// last argument is true. It decides between plugin observation and PropertyChanged observation
    /// from those inputs.
    /// </summary>
    private static System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookLayout> __WhenAnyValue_7FFFFB195087A269(global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel obj) => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookLayout>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookLayout>>)(__e => __e.Layout)).Body, "Layout", false, 5, (global::System.Func<object, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookLayout>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel)__o).Layout), (global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookLayout>)new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookLayout>((global::System.ComponentModel.INotifyPropertyChanged)obj, "Layout", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookLayout>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel)__o).Layout), true));

#nullable restore
    /// <summary>
    /// Passes on to the SelectedGrouping stream. It has exactly the same signature as the next
    /// wrapper, which observes Data.CurrentGrouping instead, so the wrapper that serves a call
    /// decides which property is read; the types alone do not.
    /// </summary>
    internal static System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel> __Intercept_WhenAnyValue_7FFFFB1A382923B3(this global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel, global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) => __WhenAnyValue_7FFFFB1A382923B3(objectToMonitor);

    /// <summary>
    /// Passes on to the two-level Data.CurrentGrouping stream. As in every wrapper here, the
    /// expression and caller arguments are not used.
    /// </summary>
    internal static System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel> __Intercept_WhenAnyValue_7FFFFB1A0558CED2(this global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel, global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) => __WhenAnyValue_7FFFFB1A0558CED2(objectToMonitor);
#nullable disable

    /// <summary>
    /// Direct stream of the header view model's own SelectedGrouping, built the same way as Layout,
    /// with no intermediate link.
    /// </summary>
    private static System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel> __WhenAnyValue_7FFFFB1A382923B3(global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel obj) => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel, global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>>)(__e => __e.SelectedGrouping)).Body, "SelectedGrouping", false, 5, (global::System.Func<object, global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel)__o).SelectedGrouping), (global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>)new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>((global::System.ComponentModel.INotifyPropertyChanged)obj, "SelectedGrouping", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel)__o).SelectedGrouping), true));

    /// <summary>
    /// Stream of the CurrentGrouping of whichever OrderbookDataViewModel is in the header's Data
    /// property, computed again for each Data value that arrives.
    /// </summary>
    private static System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel> __WhenAnyValue_7FFFFB1A0558CED2(global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel obj)
    {
        #region Reactive Observable Chain
        // Outer link on Data. Its last argument is false, as for the other intermediate links.
        System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel> dataObservable = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel>((global::System.ComponentModel.INotifyPropertyChanged)obj, "Data", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel)__o).Data), false);
        // Plugin lookup for Data on OrderbookHeaderViewModel. The local has a different name from
        // the Buy and Sell lookups but follows the same rule.
        var __RuntimeAffinityPlugin_ = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel), "Data", 5, false);
        System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel> dataSource;
        if (__RuntimeAffinityPlugin_ != null)
        {
            // The plugin observable gets the body of e => e.Data and a getter. It is held in a
            // local before assignment, which has the same effect as assigning it directly.
            System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel> pluginObservable = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel>(__RuntimeAffinityPlugin_, (object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel>>)(__e => __e.Data)).Body, "Data", (global::System.Func<object, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel)__o).Data), false, true);
            dataSource = pluginObservable;
        }
        else
        {
            // Without a plugin, changes to Data are seen only through PropertyChanged on the
            // header.
            dataSource = dataObservable;
        }
        // A null Data maps to Observable.Return of a null PriceGroupingViewModel, so a header with
        // no data reports no grouping instead of waiting. A non-null Data has CurrentGrouping
        // observed through Choose. DistinctUntilChanged compares with PriceGroupingViewModel's
        // default equality, so setting Data to null twice in a row gives one null. Likewise, two
        // data objects that hold the same grouping instance give that instance once.
        return ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>((System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>)new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel, global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>(dataSource, static p => p == null ? global::System.Reactive.Linq.Observable.Return<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>((global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel)null) : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>((object)p, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel, global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>>)(__e => __e.CurrentGrouping)).Body, "CurrentGrouping", false, 5, (global::System.Func<object, global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).CurrentGrouping), (global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>)new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>((global::System.ComponentModel.INotifyPropertyChanged)p, "CurrentGrouping", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).CurrentGrouping), true))));
        #endregion
    }

#nullable restore
    /// <summary>
    /// This and the next two wrappers have the same signature over OrderbookDataViewModel and int.
    /// Each passes on to its own target, which fixes the property read: PriceDecimals, QtyDecimals
    /// and SignificantQtyDecimals, in that order.
    /// </summary>
    internal static System.IObservable<int> __Intercept_WhenAnyValue_7FFFC74F5CB7D6B3(this global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel, int>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) => __WhenAnyValue_7FFFC74F5CB7D6B3(objectToMonitor);

    internal static System.IObservable<int> __Intercept_WhenAnyValue_7FFFC74FE950BEDE(this global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel, int>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) => __WhenAnyValue_7FFFC74FE950BEDE(objectToMonitor);

    internal static System.IObservable<int> __Intercept_WhenAnyValue_7FFFC74FB8C1C0A7(this global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel, int>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) => __WhenAnyValue_7FFFC74FB8C1C0A7(objectToMonitor);
#nullable disable

    /// <summary>
    /// PriceDecimals stream through Choose, with a PropertyObservable on PriceDecimals as the last
    /// argument.
    /// </summary>
    private static System.IObservable<int> __WhenAnyValue_7FFFC74F5CB7D6B3(global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel obj) => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<int>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel, int>>)(__e => __e.PriceDecimals)).Body, "PriceDecimals", false, 5, (global::System.Func<object, int>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).PriceDecimals), (global::System.IObservable<int>)new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<int>((global::System.ComponentModel.INotifyPropertyChanged)obj, "PriceDecimals", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, int>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).PriceDecimals), true));

    /// <summary>
    /// Same construction for QtyDecimals. The name string, the expression and both getters all
    /// refer to QtyDecimals and must be changed together.
    /// </summary>
    private static System.IObservable<int> __WhenAnyValue_7FFFC74FE950BEDE(global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel obj) => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<int>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel, int>>)(__e => __e.QtyDecimals)).Body, "QtyDecimals", false, 5, (global::System.Func<object, int>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).QtyDecimals), (global::System.IObservable<int>)new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<int>((global::System.ComponentModel.INotifyPropertyChanged)obj, "QtyDecimals", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, int>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).QtyDecimals), true));

    /// <summary>
    /// SignificantQtyDecimals, built like the other two int streams.
    /// </summary>
    private static System.IObservable<int> __WhenAnyValue_7FFFC74FB8C1C0A7(global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel obj) => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<int>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel, int>>)(__e => __e.SignificantQtyDecimals)).Body, "SignificantQtyDecimals", false, 5, (global::System.Func<object, int>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).SignificantQtyDecimals), (global::System.IObservable<int>)new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<int>((global::System.ComponentModel.INotifyPropertyChanged)obj, "SignificantQtyDecimals", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, int>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).SignificantQtyDecimals), true));

#nullable restore
    /// <summary>
    /// Passes on to the IsShaded stream; property1 is not used.
    /// </summary>
    internal static System.IObservable<bool> __Intercept_WhenAnyValue_7FFFC74F5A6CD485(this global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) => __WhenAnyValue_7FFFC74F5A6CD485(objectToMonitor);
#nullable disable

    /// <summary>
    /// IsShaded of OrderbookDataViewModel through Choose. It follows the same pattern as the
    /// decimals streams but is typed bool.
    /// </summary>
    private static System.IObservable<bool> __WhenAnyValue_7FFFC74F5A6CD485(global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel obj) => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel, bool>>)(__e => __e.IsShaded)).Body, "IsShaded", false, 5, (global::System.Func<object, bool>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).IsShaded), (global::System.IObservable<bool>)new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "IsShaded", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, bool>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookDataViewModel)__o).IsShaded), true));

#nullable restore
    /// <summary>
    /// This wrapper and the next both take OrdersGridViewModel and return bool, and both of their
    /// targets observe ShowAlgoOrders.
    /// </summary>
    internal static System.IObservable<bool> __Intercept_WhenAnyValue_7FFFF5BF91BDE623(this global::MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) => __WhenAnyValue_7FFFF5BF91BDE623(objectToMonitor);

    internal static System.IObservable<bool> __Intercept_WhenAnyValue_7FFFF5BF7014F39D(this global::MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) => __WhenAnyValue_7FFFF5BF7014F39D(objectToMonitor);
#nullable disable

    /// <summary>
    /// ShowAlgoOrders stream through Choose, with a PropertyObservable on ShowAlgoOrders as the
    /// last argument.
    /// </summary>
    private static System.IObservable<bool> __WhenAnyValue_7FFFF5BF91BDE623(global::MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel obj) => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel, bool>>)(__e => __e.ShowAlgoOrders)).Body, "ShowAlgoOrders", false, 5, (global::System.Func<object, bool>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel)__o).ShowAlgoOrders), (global::System.IObservable<bool>)new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "ShowAlgoOrders", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, bool>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel)__o).ShowAlgoOrders), true));

    /// <summary>
    /// Builds the same chain as the method above, argument for argument. Both wrappers therefore
    /// give equivalent streams for the same grid view model, each as a separate instance.
    /// </summary>
    private static System.IObservable<bool> __WhenAnyValue_7FFFF5BF7014F39D(global::MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel obj) => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel, bool>>)(__e => __e.ShowAlgoOrders)).Body, "ShowAlgoOrders", false, 5, (global::System.Func<object, bool>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel)__o).ShowAlgoOrders), (global::System.IObservable<bool>)new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "ShowAlgoOrders", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, bool>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orders.OrdersGridViewModel)__o).ShowAlgoOrders), true));

#nullable restore
    /// <summary>
    /// Passes on to the AutoClearOnCompleted stream of the orders table header.
    /// </summary>
    internal static System.IObservable<bool> __Intercept_WhenAnyValue_7FFFEAB10E57C983(this global::MITEVEX.ViewModels.ViewModels.Orders.OrdersTableHeaderViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orders.OrdersTableHeaderViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) => __WhenAnyValue_7FFFEAB10E57C983(objectToMonitor);
#nullable disable

    /// <summary>
    /// AutoClearOnCompleted through Choose, with a PropertyObservable as the last argument.
    /// </summary>
    private static System.IObservable<bool> __WhenAnyValue_7FFFEAB10E57C983(global::MITEVEX.ViewModels.ViewModels.Orders.OrdersTableHeaderViewModel obj) => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orders.OrdersTableHeaderViewModel, bool>>)(__e => __e.AutoClearOnCompleted)).Body, "AutoClearOnCompleted", false, 5, (global::System.Func<object, bool>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orders.OrdersTableHeaderViewModel)__o).AutoClearOnCompleted), (global::System.IObservable<bool>)new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "AutoClearOnCompleted", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, bool>)(__o => ((global::MITEVEX.ViewModels.ViewModels.Orders.OrdersTableHeaderViewModel)__o).AutoClearOnCompleted), true));

#nullable restore
    /// <summary>
    /// Passes on to the IsPricePickerOpen stream of PricePickerViewModel.
    /// </summary>
    internal static System.IObservable<bool> __Intercept_WhenAnyValue_00000A1FE9CB542A(this global::MITEVEX.ViewModels.ViewModels.PriceNVC.PricePickerViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.PriceNVC.PricePickerViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) => __WhenAnyValue_00000A1FE9CB542A(objectToMonitor);
#nullable disable

    /// <summary>
    /// IsPricePickerOpen through Choose, the last of the single-property streams, built like the
    /// others with name, expression and getters that must stay in agreement.
    /// </summary>
    private static System.IObservable<bool> __WhenAnyValue_00000A1FE9CB542A(global::MITEVEX.ViewModels.ViewModels.PriceNVC.PricePickerViewModel obj) => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.PriceNVC.PricePickerViewModel, bool>>)(__e => __e.IsPricePickerOpen)).Body, "IsPricePickerOpen", false, 5, (global::System.Func<object, bool>)(__o => ((global::MITEVEX.ViewModels.ViewModels.PriceNVC.PricePickerViewModel)__o).IsPricePickerOpen), (global::System.IObservable<bool>)new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "IsPricePickerOpen", (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, bool>)(__o => ((global::MITEVEX.ViewModels.ViewModels.PriceNVC.PricePickerViewModel)__o).IsPricePickerOpen), true));
#nullable restore
    #endregion
}
