/*
 * Builds property-change streams for several trade-ticket helper view models,
 * PreTradeMetricsViewModel and TicketDataViewModel, in the style of WhenAnyValue. Each internal
 * extension method takes the monitored object, a property lambda and compiler-supplied caller
 * details, and returns the stream built by the private method with the same suffix, which fixes
 * the property to observe. Most private methods pass PluginObservationSource.Choose a property
 * name, an expression body, a typed getter and a ready PropertyObservable fallback. Two private
 * methods instead reach a decimal? through TicketData: they pick a plugin or direct TicketData
 * source, switch-map it through a __SelectFromTicketData selector and drop consecutive duplicates.
 * No fields are shared, and each call constructs its observables afresh.
 */
namespace ReactiveUI.Binding.Generated.Interceptors
{
    internal static partial class __ReactiveUIGeneratedBindings
    {

        /// <summary>
        /// Builds the ValueInDefaultCurrency stream for an
        /// AlgoClipFrequencyConversionHelperFormattedValue. On the plugin path, the expression and
        /// the getter are typed against AlgoParameterConversionHelperBase, so the value is read
        /// through that base type. The fallback PropertyObservable reads the property through the
        /// concrete helper type instead.
        /// </summary>
        private static global::System.IObservable<global::System.Nullable<decimal>> __WhenAnyValue_000007BC41146ED3(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipFrequencyConversionHelperFormattedValue obj)
        {
            // Choose gets the body of the expression tree (the member access
            // __e.ValueInDefaultCurrency), the property name as a string and a static,
            // non-capturing getter that casts the object parameter back. It also gets a fully
            // built PropertyObservable with staleness tracking on, so a complete fallback stream
            // exists before any choice is made.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Nullable<decimal>>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase, global::System.Nullable<decimal>>>)((__e) => __e.ValueInDefaultCurrency)).Body, "ValueInDefaultCurrency", false, 5, static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase)__o).ValueInDefaultCurrency, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<decimal>>(obj, "ValueInDefaultCurrency", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipFrequencyConversionHelperFormattedValue)__o).ValueInDefaultCurrency, trackStaleness: true));
        }

        /// <summary>
        /// Extension entry point for ClipFrequency. The compiler fills the lambda's source text,
        /// file path and line number at the call site. The returned stream depends only on
        /// objectToMonitor and on the property fixed in the paired private method.
        /// </summary>
        internal static global::System.IObservable<global::System.Nullable<global::System.TimeSpan>> __Intercept_WhenAnyValue_000007BBE15B47EF(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipFrequencyConversionHelperFormattedValue objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipFrequencyConversionHelperFormattedValue, global::System.Nullable<global::System.TimeSpan>>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",[global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",[global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_000007BBE15B47EF(objectToMonitor);
        }
        /// <summary>
        /// Same shape as the ValueInDefaultCurrency method, except that the expression, the plugin
        /// getter and the fallback getter all use AlgoClipFrequencyConversionHelperFormattedValue,
        /// so both paths read ClipFrequency through the same type.
        /// </summary>
        private static global::System.IObservable<global::System.Nullable<global::System.TimeSpan>> __WhenAnyValue_000007BBE15B47EF(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipFrequencyConversionHelperFormattedValue obj)
        {
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Nullable<global::System.TimeSpan>>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipFrequencyConversionHelperFormattedValue, global::System.Nullable<global::System.TimeSpan>>>)((__e) => __e.ClipFrequency)).Body, "ClipFrequency", false, 5, static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipFrequencyConversionHelperFormattedValue)__o).ClipFrequency, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<global::System.TimeSpan>>(obj, "ClipFrequency", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipFrequencyConversionHelperFormattedValue)__o).ClipFrequency, trackStaleness: true));
        }

        /// <summary>
        /// Entry point for a decimal? that is not a direct property of the helper. It is reached
        /// through TicketData and resolved by the paired private method.
        /// </summary>
        internal static global::System.IObservable<global::System.Nullable<decimal>> __Intercept_WhenAnyValue_7FFFECB5D3546F48(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue, global::System.Nullable<decimal>>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",[global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",[global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFECB5D3546F48(objectToMonitor);
        }
        /// <summary>
        /// Two-level observation: first a stream of TicketDataViewModel instances from
        /// obj.TicketData, then, for each instance, the decimal? stream produced by
        /// __SelectFromTicketData_7FFFECB5D3546F48. Assigning a new TicketData therefore moves the
        /// inner value to the new instance without the caller resubscribing.
        /// </summary>
        private static global::System.IObservable<global::System.Nullable<decimal>> __WhenAnyValue_7FFFECB5D3546F48(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue obj)
        {
            // Left unassigned because exactly one branch below sets it; definite-assignment rules
            // guarantee a value before the return uses it.
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> source;
            // Direct TicketData source, read through the concrete
            // AlgoNumberOfClipsConversionHelperFomattedValue type. It passes trackStaleness false,
            // while every leaf PropertyObservable in this class passes true.
            var directSource = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue)__o).TicketData, trackStaleness: false);
            // Looks for a plugin that observes TicketData on AlgoTicketDataConversionHelper with a
            // higher affinity than 5 for a non-static property; the parameter names are spelled
            // out in the ClipSize helper's method. A null result means the direct source is used.
            var pluginCandidate = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper), "TicketData", 5, false);
            // The outer stream's source is decided once, here, when the observable is built; later
            // plugin registrations do not change an observable that has already been returned.
            if (pluginCandidate != null)
            {
                // Plugin-backed source: the plugin receives obj, the TicketData member expression
                // body and a getter typed against AlgoTicketDataConversionHelper, so on this path
                // TicketData is read through that type.
                source = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(pluginCandidate, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)((__e) => __e.TicketData)).Body, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).TicketData, false, true);
            }
            else
            {
                // No plugin was returned, so TicketData changes come from the direct
                // PropertyObservable built above.
                source = directSource;
            }

            // SwitchMapSignal maps each TicketData emission through the selector to an inner
            // decimal? stream and forwards values from the current one. DistinctUntilChanged then
            // removes consecutive repeats: if TicketData is swapped for another instance whose
            // selected value is also 100, subscribers see 100 once; the sequence 100, 100, 120
            // arrives as 100, 120.
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<global::System.Nullable<decimal>>(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>(source, __SelectFromTicketData_7FFFECB5D3546F48));
        }

        /// <summary>
        /// Entry point for NumberOfClips (int?) on the same helper type as the TicketData-based
        /// decimal method above. This property is read directly on the helper.
        /// </summary>
        internal static global::System.IObservable<global::System.Nullable<int>> __Intercept_WhenAnyValue_7FFFECB5B28C4063(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue, global::System.Nullable<int>>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",[global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",[global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFECB5B28C4063(objectToMonitor);
        }
        /// <summary>
        /// Because NumberOfClips sits directly on the helper, a single Choose call is enough; this
        /// method adds no TicketData hop and no duplicate filter.
        /// </summary>
        private static global::System.IObservable<global::System.Nullable<int>> __WhenAnyValue_7FFFECB5B28C4063(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue obj)
        {
            // The expression, plugin getter and fallback getter all cast to
            // AlgoNumberOfClipsConversionHelperFomattedValue, so both paths read the same declared
            // property.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Nullable<int>>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue, global::System.Nullable<int>>>)((__e) => __e.NumberOfClips)).Body, "NumberOfClips", false, 5, static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue)__o).NumberOfClips, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<int>>(obj, "NumberOfClips", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue)__o).NumberOfClips, trackStaleness: true));
        }

        /// <summary>
        /// Entry point for Strategy, which is typed as the AggressionLevel enum.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.Models.Enums.AggressionLevel> __Intercept_WhenAnyValue_7FFFE0657CDFCFF5(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseConversionHelperFormattedValue objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseConversionHelperFormattedValue, global::MITEVEX.Models.Enums.AggressionLevel>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",[global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",[global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFE0657CDFCFF5(objectToMonitor);
        }
        /// <summary>
        /// Enum values go through the same Choose path as the nullable numbers; only the type
        /// argument changes.
        /// </summary>
        private static global::System.IObservable<global::MITEVEX.Models.Enums.AggressionLevel> __WhenAnyValue_7FFFE0657CDFCFF5(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseConversionHelperFormattedValue obj)
        {
            // The getter casts the object parameter back to
            // AdaptiveChaseConversionHelperFormattedValue before reading Strategy, and the
            // fallback tracks staleness like the other leaf observables.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.Models.Enums.AggressionLevel>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseConversionHelperFormattedValue, global::MITEVEX.Models.Enums.AggressionLevel>>)((__e) => __e.Strategy)).Body, "Strategy", false, 5, static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseConversionHelperFormattedValue)__o).Strategy, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.Models.Enums.AggressionLevel>(obj, "Strategy", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseConversionHelperFormattedValue)__o).Strategy, trackStaleness: true));
        }

        /// <summary>
        /// Entry point that emits the TicketData view model object itself for an
        /// AdaptiveChaseDistanceHelper, not a value read from it.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> __Intercept_WhenAnyValue_7FFFFC4AAB3FB622(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseDistanceHelper objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseDistanceHelper, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",[global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",[global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFFC4AAB3FB622(objectToMonitor);
        }
        /// <summary>
        /// Observes TicketData as a leaf property, so subscribers receive each TicketDataViewModel
        /// instance as the property changes.
        /// </summary>
        private static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> __WhenAnyValue_7FFFFC4AAB3FB622(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseDistanceHelper obj)
        {
            // The plugin inputs use an expression and getter typed against
            // AlgoTicketDataConversionHelper, while the fallback PropertyObservable casts to
            // AdaptiveChaseDistanceHelper. On the plugin path, TicketData is therefore read
            // through AlgoTicketDataConversionHelper.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)((__e) => __e.TicketData)).Body, "TicketData", false, 5, static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).TicketData, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseDistanceHelper)__o).TicketData, trackStaleness: true));
        }

        /// <summary>
        /// Entry point for a decimal? on AdaptiveChaseClipSizeHelper that is reached through
        /// TicketData, like the decimal stream of the NumberOfClips helper.
        /// </summary>
        internal static global::System.IObservable<global::System.Nullable<decimal>> __Intercept_WhenAnyValue_7FFFFF737F2016D6(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseClipSizeHelper objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseClipSizeHelper, global::System.Nullable<decimal>>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",[global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",[global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFFF737F2016D6(objectToMonitor);
        }
        /// <summary>
        /// Same nested pattern as __WhenAnyValue_7FFFECB5D3546F48, with its own selector
        /// __SelectFromTicketData_7FFFFF737F2016D6. Here the plugin lookup runs before the direct
        /// source is built, which does not change which source the branch picks.
        /// </summary>
        private static global::System.IObservable<global::System.Nullable<decimal>> __WhenAnyValue_7FFFFF737F2016D6(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseClipSizeHelper obj)
        {
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> source;
            // The named arguments show what the trailing values mean: chosenAffinity 5 and
            // isStaticProperty false. The NumberOfClips helper's method passes the same values
            // positionally.
            var pluginCandidate_898A603CD73AA27D = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper), "TicketData", chosenAffinity: 5, isStaticProperty: false);
            // Fallback TicketData source, read through AdaptiveChaseClipSizeHelper, with staleness
            // tracking off like the other intermediate source.
            var directSource_898A603CD73AA27D = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseClipSizeHelper)__o).TicketData, trackStaleness: false);
            if (pluginCandidate_898A603CD73AA27D != null)
            {
                // The plugin observable gets the same AlgoTicketDataConversionHelper-typed
                // expression body and getter as in the NumberOfClips case, so when a plugin wins,
                // both nested streams locate TicketData the same way.
                source = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(pluginCandidate_898A603CD73AA27D, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)((__e) => __e.TicketData)).Body, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).TicketData, false, true);
            }
            else
            {
                // Without a plugin, the outer stream is the direct PropertyObservable on the
                // ClipSize helper.
                source = directSource_898A603CD73AA27D;
            }

            // Emits the selector's decimal? for whichever TicketData is current, with consecutive
            // equal values collapsed; for example, 5, 5, 7 reaches subscribers as 5, 7.
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<global::System.Nullable<decimal>>(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>(source, __SelectFromTicketData_7FFFFF737F2016D6));
        }

        /// <summary>
        /// Entry point that returns the TicketData instance of an AdaptiveChaseClipSizeHelper. It
        /// is the same outer stream that the nested decimal method assembles by hand, but without
        /// the selector step.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> __Intercept_WhenAnyValue_7FFFFF736B55B322(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseClipSizeHelper objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseClipSizeHelper, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",[global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",[global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFFF736B55B322(objectToMonitor);
        }
        /// <summary>
        /// Unlike the nested decimal method, this one leaves the plugin decision to Choose and does
        /// not wrap the result in DistinctUntilChanged.
        /// </summary>
        private static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> __WhenAnyValue_7FFFFF736B55B322(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseClipSizeHelper obj)
        {
            // The plugin inputs are typed against AlgoTicketDataConversionHelper, and the fallback
            // reads through AdaptiveChaseClipSizeHelper with staleness tracking on.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)((__e) => __e.TicketData)).Body, "TicketData", false, 5, static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).TicketData, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AdaptiveChaseClipSizeHelper)__o).TicketData, trackStaleness: true));
        }

        /// <summary>
        /// Entry point for SweepBuy on PreTradeMetricsViewModel, emitting EstimatedMarketFill
        /// values.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.Models.EngineModels.EstimatedMarketFill> __Intercept_WhenAnyValue_7FFFFCDC64979322(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel, global::MITEVEX.Models.EngineModels.EstimatedMarketFill>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",[global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",[global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFFCDC64979322(objectToMonitor);
        }
        /// <summary>
        /// Entry point for SweepSell. Its signature matches the SweepBuy entry point, and only the
        /// private method it calls differs, so the suffix alone decides whether SweepBuy or
        /// SweepSell is observed.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.Models.EngineModels.EstimatedMarketFill> __Intercept_WhenAnyValue_7FFFFCDCA4864796(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel, global::MITEVEX.Models.EngineModels.EstimatedMarketFill>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",[global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",[global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFFCDCA4864796(objectToMonitor);
        }
        /// <summary>
        /// Observes SweepBuy directly on PreTradeMetricsViewModel; the expression, both getters and
        /// the fallback all use that type.
        /// </summary>
        private static global::System.IObservable<global::MITEVEX.Models.EngineModels.EstimatedMarketFill> __WhenAnyValue_7FFFFCDC64979322(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel obj)
        {
            // Choose receives the SweepBuy member expression, a getter and a staleness-tracked
            // fallback. Apart from these, the buy and sell methods are identical.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.Models.EngineModels.EstimatedMarketFill>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel, global::MITEVEX.Models.EngineModels.EstimatedMarketFill>>)((__e) => __e.SweepBuy)).Body, "SweepBuy", false, 5, static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel)__o).SweepBuy, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.Models.EngineModels.EstimatedMarketFill>(obj, "SweepBuy", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel)__o).SweepBuy, trackStaleness: true));
        }

        /// <summary>
        /// Mirror of the SweepBuy method for SweepSell; only the property name, the expression and
        /// the getters change.
        /// </summary>
        private static global::System.IObservable<global::MITEVEX.Models.EngineModels.EstimatedMarketFill> __WhenAnyValue_7FFFFCDCA4864796(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel obj)
        {
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.Models.EngineModels.EstimatedMarketFill>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel, global::MITEVEX.Models.EngineModels.EstimatedMarketFill>>)((__e) => __e.SweepSell)).Body, "SweepSell", false, 5, static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel)__o).SweepSell, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.Models.EngineModels.EstimatedMarketFill>(obj, "SweepSell", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel)__o).SweepSell, trackStaleness: true));
        }

        /// <summary>
        /// Entry point for CurrencyAlternate, a string property on TicketDataViewModel.
        /// </summary>
        internal static global::System.IObservable<string> __Intercept_WhenAnyValue_7FFFC84F3E58DCB3(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, string>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",[global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",[global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFC84F3E58DCB3(objectToMonitor);
        }
        /// <summary>
        /// Entry point for CurrencyDefault. Its signature matches the CurrencyAlternate entry
        /// point, so the suffix selects which property is observed.
        /// </summary>
        internal static global::System.IObservable<string> __Intercept_WhenAnyValue_7FFFC84F29B99620(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, string>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",[global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",[global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFC84F29B99620(objectToMonitor);
        }
        /// <summary>
        /// Observes CurrencyAlternate directly on TicketDataViewModel, with no nested hop and no
        /// extra filtering.
        /// </summary>
        private static global::System.IObservable<string> __WhenAnyValue_7FFFC84F3E58DCB3(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel obj)
        {
            // Strings, a reference type, pass through Choose exactly as the value types above do;
            // the getter casts the object parameter back to TicketDataViewModel.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<string>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, string>>)((__e) => __e.CurrencyAlternate)).Body, "CurrencyAlternate", false, 5, static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).CurrencyAlternate, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, "CurrencyAlternate", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).CurrencyAlternate, trackStaleness: true));
        }

        /// <summary>
        /// Observes CurrencyDefault the same way as CurrencyAlternate, with its own expression,
        /// getters and staleness-tracked fallback.
        /// </summary>
        private static global::System.IObservable<string> __WhenAnyValue_7FFFC84F29B99620(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel obj)
        {
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<string>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, string>>)((__e) => __e.CurrencyDefault)).Body, "CurrencyDefault", false, 5, static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).CurrencyDefault, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, "CurrencyDefault", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).CurrencyDefault, trackStaleness: true));
        }
    }
}
