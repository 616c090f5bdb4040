/*
 * Builds observables that follow the current values of properties on trade ticket view models.
 * Each property is read either through an observation plugin, when the affinity lookup returns
 * one, or through a plain PropertyObservable. Nested paths are followed hop by hop with
 * SwitchMapSignal, and a null intermediate object turns into a fixed default instead of a further
 * lookup. The private __WhenAnyValue_ methods build the pipelines. Each __Intercept_ method takes
 * the arguments of a WhenAnyValue extension call but forwards only the target object to its
 * private twin, so the watched path is fixed by the callee.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Advanced;

namespace ReactiveUI.Binding.Generated.Interceptors;

[ExcludeFromCodeCoverage]
internal static partial class __ReactiveUIGeneratedBindings
{
    /// <summary>
    /// Builds one observable of five bools for a TimeSliceTicketViewModel. In order, they are
    /// IsTotalTimeSpanValid, ClipHelper.IsTotalTimeSpanValid, MaxSlippage.IsValid,
    /// PriceLimit.IsValid and WouldFillPrice.IsValid. Four blocks repeat the same steps: build a
    /// fallback observable, ask for a plugin, pick one of the two, and, for nested paths, switch to
    /// the inner property and drop repeats. obj is passed on without a null check.
    /// </summary>
    private static IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<bool, bool, bool, bool, bool>> __WhenAnyValue_00001F0D1AB4A661(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel obj)
    {
        // The fallback observable is built before the plugin lookup, and it is used only when that
        // lookup returns null. Here it is asked to read the getter on subscribe.
        var fwd1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, "IsTotalTimeSpanValid", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel)@__o).IsTotalTimeSpanValid, invokeGetterOnSubscribe: true);
        // The lookup is keyed by the declaring type and the property name as a string, plus the
        // same 5 that every Choose call in this file receives. With suppressException: false, a
        // failure inside the lookup is not swallowed here. A null result is the only signal that
        // no plugin applies.
        var wcp1 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel), "IsTotalTimeSpanValid", 5, suppressException: false);
        // Declared as the interface type so that either branch below can assign its own concrete
        // observable.
        global::System.IObservable<bool> ret1;
        if (wcp1 is not null)
        {
            // The typed lambda is never compiled or run. Only its Body, the member access on
            // IsTotalTimeSpanValid, is handed to the plugin, together with the name and a static
            // getter that casts the boxed object back.
            var obs1 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(wcp1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel, bool>>)(__e => __e.IsTotalTimeSpanValid)).Body, "IsTotalTimeSpanValid", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel)@__o).IsTotalTimeSpanValid, suppressWarnings: false, invokeGetterOnSubscribe: true);
            ret1 = obs1;
        }
        else
        {
            // No plugin applies, so the plain observable built above becomes the source.
            var obs1 = fwd1;
            ret1 = obs1;
        }
        // The fallback for ClipHelper passes invokeGetterOnSubscribe: false, while the plugin
        // branch below passes true. The two paths are therefore configured differently for the
        // first read, and a change to one does not carry over to the other.
        var ret2 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue>(obj, "ClipHelper", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel)@__o).ClipHelper, invokeGetterOnSubscribe: false);
        // Same lookup as above, for ClipHelper on TimeSliceTicketViewModel.
        var wcp2 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel), "ClipHelper", 5, suppressException: false);
        // ret3 carries AlgoNumberOfClipsConversionHelperFomattedValue instances, which are the
        // objects whose IsTotalTimeSpanValid the next step watches.
        global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue> ret3;
        if (wcp2 is not null)
        {
            var obs2 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue>(wcp2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue>>)(__e => __e.ClipHelper)).Body, "ClipHelper", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel)@__o).ClipHelper, suppressWarnings: false, invokeGetterOnSubscribe: true);
            ret3 = obs2;
        }
        else
        {
            // No plugin applies, so ClipHelper is observed through the plain observable with the
            // getter flag set to false.
            ret3 = ret2;
        }
        // The switch is typed on AlgoTicketDataConversionHelper while ret3 emits the
        // formatted-value type. This compiles only through IObservable<out T> covariance, so that
        // type must be a reference type convertible to AlgoTicketDataConversionHelper.
        // IsTotalTimeSpanValid is then read through the base type.
        var ret4 = new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, bool>(ret3, static x1 =>
        {
            // A ClipHelper of null cannot be observed further, so this step ends the chain for
            // that value instead of calling Choose on null.
            if (x1 is null)
            {
                // default for bool is false. A missing ClipHelper therefore shows up as an invalid
                // time span in the second slot, not as an error.
                return new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<bool>(default);
            }
            // For each non-null helper, a fresh set of objects is built: the expression body, the
            // name, the flag false, the affinity 5, a getter, and a ready-made PropertyObservable
            // for that instance with its getter flag true. Choose receives all of them, and the
            // PropertyObservable is the last argument.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(x1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, bool>>)(__e => __e.IsTotalTimeSpanValid)).Body, "IsTotalTimeSpanValid", false, 5, static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)@__o).IsTotalTimeSpanValid, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(x1, "IsTotalTimeSpanValid", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)@__o).IsTotalTimeSpanValid, true));
        });
        // Drops repeated equal values. For example, if ClipHelper is replaced by another helper
        // whose flag is also true, the output stays at a single true instead of emitting true
        // twice.
        var ret5 = global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged(ret4);
        // Starts the MaxSlippage block, which follows the same steps as ClipHelper. The fallback
        // again passes invokeGetterOnSubscribe: false.
        var ret6 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>>(obj, "MaxSlippage", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel)@__o).MaxSlippage, invokeGetterOnSubscribe: false);
        var wcp3 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel), "MaxSlippage", 5, suppressException: false);
        global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>> ret7;
        // A non-null plugin for MaxSlippage takes precedence over the plain observable.
        if (wcp3 is not null)
        {
            var obs3 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>>(wcp3, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>>>)(__e => __e.MaxSlippage)).Body, "MaxSlippage", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel)@__o).MaxSlippage, suppressWarnings: false, invokeGetterOnSubscribe: true);
            ret7 = obs3;
        }
        else
        {
            ret7 = ret6;
        }
        // Maps each OptionalTicketParameter<decimal?> held in MaxSlippage to its IsValid flag.
        var ret8 = new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>, bool>(ret7, static x2 =>
        {
            // When MaxSlippage itself is null, the third slot reads false, the default for bool.
            if (x2 is null)
            {
                return new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<bool>(default);
            }
            // The getter and the fallback are both bound to this parameter instance x2, so a later
            // MaxSlippage value gets its own pair.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(x2, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>, bool>>)(__e => __e.IsValid)).Body, "IsValid", false, 5, static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)@__o).IsValid, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(x2, "IsValid", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)@__o).IsValid, true));
        });
        // Collapses runs of equal IsValid values, so a MaxSlippage swap that keeps validity
        // unchanged emits nothing new.
        var ret9 = global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged(ret8);
        // PriceLimit is typed OptionalPriceTicketParameter but is switched on as
        // OptionalTicketParameter<decimal?> below. As with ClipHelper, this works only because it
        // is a reference type assignable to that base.
        var ret10 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalPriceTicketParameter>(obj, "PriceLimit", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel)@__o).PriceLimit, invokeGetterOnSubscribe: false);
        // Plugin lookup for PriceLimit on TimeSliceTicketViewModel, using the same arguments as
        // the other blocks.
        var wcp4 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel), "PriceLimit", 5, suppressException: false);
        global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalPriceTicketParameter> ret11;
        if (wcp4 is not null)
        {
            var obs4 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalPriceTicketParameter>(wcp4, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalPriceTicketParameter>>)(__e => __e.PriceLimit)).Body, "PriceLimit", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel)@__o).PriceLimit, suppressWarnings: false, invokeGetterOnSubscribe: true);
            ret11 = obs4;
        }
        else
        {
            ret11 = ret10;
        }
        // Reads IsValid through the OptionalTicketParameter<decimal?> view of each PriceLimit
        // value.
        var ret12 = new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>, bool>(ret11, static x3 =>
        {
            // A null PriceLimit yields false for the fourth slot.
            if (x3 is null)
            {
                return new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<bool>(default);
            }
            // Both the expression and the getter are written against the base parameter type. Any
            // IsValid override is reached through the normal property call in the getter.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(x3, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>, bool>>)(__e => __e.IsValid)).Body, "IsValid", false, 5, static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)@__o).IsValid, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(x3, "IsValid", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)@__o).IsValid, true));
        });
        // Removes consecutive duplicate validity values for PriceLimit.
        var ret13 = global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged(ret12);
        // WouldFillPrice has the same type and the same handling as PriceLimit, with its own
        // plugin lookup.
        var ret14 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalPriceTicketParameter>(obj, "WouldFillPrice", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel)@__o).WouldFillPrice, invokeGetterOnSubscribe: false);
        var wcp5 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel), "WouldFillPrice", 5, suppressException: false);
        global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalPriceTicketParameter> ret15;
        // A plugin for WouldFillPrice, when found, replaces the plain observable.
        if (wcp5 is not null)
        {
            var obs5 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalPriceTicketParameter>(wcp5, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalPriceTicketParameter>>)(__e => __e.WouldFillPrice)).Body, "WouldFillPrice", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TimeSliceTicketViewModel)@__o).WouldFillPrice, suppressWarnings: false, invokeGetterOnSubscribe: true);
            ret15 = obs5;
        }
        else
        {
            ret15 = ret14;
        }
        // Maps each WouldFillPrice parameter to its IsValid flag, through the base parameter type.
        var ret16 = new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>, bool>(ret15, static x4 =>
        {
            // A null WouldFillPrice yields false for the fifth slot.
            if (x4 is null)
            {
                return new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<bool>(default);
            }
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(x4, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>, bool>>)(__e => __e.IsValid)).Body, "IsValid", false, 5, static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)@__o).IsValid, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(x4, "IsValid", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)@__o).IsValid, true));
        });
        // Removes consecutive duplicates for WouldFillPrice validity.
        var ret17 = global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged(ret16);
        // The five arguments are bound by position into PropertyValues, so p1 to p5 follow ret1,
        // ret5, ret9, ret13 and ret17 in that order. All five are bool, so reordering the
        // arguments would still compile but would silently mislabel the flags. Only ret1 is passed
        // on without a DistinctUntilChanged step.
        return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest<bool, bool, bool, bool, bool, global::ReactiveUI.Binding.Reactive.PropertyValues<bool, bool, bool, bool, bool>>(ret1, ret5, ret9, ret13, ret17, static (p1, p2, p3, p4, p5) => new global::ReactiveUI.Binding.Reactive.PropertyValues<bool, bool, bool, bool, bool>(p1, p2, p3, p4, p5));
    }

    /// <summary>
    /// Only objectToMonitor is forwarded. The property1 expression, its source text, and the caller
    /// file path and line number are accepted but never read. Whatever lambda the caller writes,
    /// TicketData is the member that gets observed.
    /// </summary>
    internal static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> __Intercept_WhenAnyValue_7FFFE42C29CDFEBD(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))]string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath]string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber]int callerLineNumber = 0)
        => __WhenAnyValue_7FFFE42C29CDFEBD(objectToMonitor);
    /// <summary>
    /// Observes the single-level TicketData property of a WickCatcherTicketViewModel, leaving the
    /// choice between plugin and plain observation to Choose.
    /// </summary>
    private static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> __WhenAnyValue_7FFFE42C29CDFEBD(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel obj)
    {
        // The expression and the first getter are written against TicketViewModelBase, while the
        // fallback getter casts to WickCatcherTicketViewModel. Both read the same TicketData on
        // obj, which here gets the getter flag true.
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body, "TicketData", false, 5, static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)@__o).TicketData, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, "TicketData", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel)@__o).TicketData, true));
    }
    /// <summary>
    /// Forwards only the target. The expression and caller arguments are ignored, and the path
    /// TicketData.SelectedInstrument.SWInstrument is fixed in the callee.
    /// </summary>
    internal static global::System.IObservable<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO> __Intercept_WhenAnyValue_7FFFE42BA023197E(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel, global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))]string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath]string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber]int callerLineNumber = 0)
        => __WhenAnyValue_7FFFE42BA023197E(objectToMonitor);
    /// <summary>
    /// Follows the three-hop path TicketData, then SelectedInstrument, then SWInstrument. A null at
    /// any hop becomes null at the end. Duplicates are removed only once, after the last hop.
    /// </summary>
    private static global::System.IObservable<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO> __WhenAnyValue_7FFFE42BA023197E(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel obj)
    {
        // Plain TicketData observable, with invokeGetterOnSubscribe: false. It is used only when
        // no plugin is found below.
        var fwd1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, "TicketData", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel)@__o).TicketData, invokeGetterOnSubscribe: false);
        // The plugin lookup uses typeof(TicketViewModelBase), not the runtime
        // WickCatcherTicketViewModel type. A plugin registered only for the derived type is not
        // what this call asks about.
        var wcp1 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase), "TicketData", 5, suppressException: false);
        global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> ret1;
        if (wcp1 is not null)
        {
            // The plugin observable receives the TicketViewModelBase member expression, matching
            // the type that was used for the lookup.
            var obs1 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(wcp1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body, "TicketData", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)@__o).TicketData, suppressWarnings: false, invokeGetterOnSubscribe: true);
            ret1 = obs1;
        }
        else
        {
            var obs1 = fwd1;
            ret1 = obs1;
        }
        // First hop. Each TicketData value is mapped to an observation of its SelectedInstrument.
        var ret2 = new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(ret1, static x =>
        {
            // With no TicketData, there is no instrument to watch.
            if (x is null)
            {
                // Emits null in place of an instrument, which the next hop then treats as a
                // missing instrument.
                return new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(null);
            }
            // Each non-null TicketData gets its own Choose call, with a fallback
            // PropertyObservable bound to that instance.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(x, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>>)(__e => __e.SelectedInstrument)).Body, "SelectedInstrument", false, 5, static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)@__o).SelectedInstrument, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(x, "SelectedInstrument", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)@__o).SelectedInstrument, true));
        });
        // Second hop, from the current InstrumentViewModel to its SWInstrument DTO.
        var ret3 = new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel, global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>(ret2, static x1 =>
        {
            // A null instrument, either set directly or carried over from a null TicketData, ends
            // here.
            if (x1 is null)
            {
                // Trace: TicketData null, then first hop null, then this returns null. The caller
                // sees a null SWInstrumentDTO rather than an exception.
                return new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>(null);
            }
            // Reads SWInstrument on the current instrument, with the same Choose arguments as the
            // first hop.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>(x1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel, global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>>)(__e => __e.SWInstrument)).Body, "SWInstrument", false, 5, static @__o => ((global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel)@__o).SWInstrument, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>(x1, "SWInstrument", static @__o => ((global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel)@__o).SWInstrument, true));
        });
        // Suppresses consecutive equal DTO values. For example, if TicketData is replaced by
        // another ticket whose instrument has the same SWInstrument, no new value is emitted,
        // going by whatever equality DistinctUntilChanged applies.
        var ret4 = global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged(ret3);
        return ret4;
    }
    /// <summary>
    /// This interceptor and the next one have identical signatures and differ only in the target
    /// they forward to. The suffix is what routes each to StalkDistance or StalkSpeed.
    /// </summary>
    internal static global::System.IObservable<global::System.Nullable<decimal>> __Intercept_WhenAnyValue_7FFFE42C5B9B4EDD(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel, global::System.Nullable<decimal>>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))]string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath]string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber]int callerLineNumber = 0)
        => __WhenAnyValue_7FFFE42C5B9B4EDD(objectToMonitor);
    /// <summary>
    /// Forwards to the StalkSpeed pipeline, ignoring property1 and the caller information.
    /// </summary>
    internal static global::System.IObservable<global::System.Nullable<decimal>> __Intercept_WhenAnyValue_7FFFE42C133A378F(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel, global::System.Nullable<decimal>>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))]string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath]string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber]int callerLineNumber = 0)
        => __WhenAnyValue_7FFFE42C133A378F(objectToMonitor);
    /// <summary>
    /// Observes the nullable decimal StalkDistance directly on obj, without nesting or duplicate
    /// removal.
    /// </summary>
    private static global::System.IObservable<global::System.Nullable<decimal>> __WhenAnyValue_7FFFE42C5B9B4EDD(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel obj)
    {
        // A null StalkDistance is an ordinary value of decimal? here, so it is passed on as null
        // and not replaced by a default. The fallback reads the getter on subscribe.
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Nullable<decimal>>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel, global::System.Nullable<decimal>>>)(__e => __e.StalkDistance)).Body, "StalkDistance", false, 5, static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel)@__o).StalkDistance, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<decimal>>(obj, "StalkDistance", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel)@__o).StalkDistance, invokeGetterOnSubscribe: true));
    }
    /// <summary>
    /// Same single-property pipeline as StalkDistance, for StalkSpeed.
    /// </summary>
    private static global::System.IObservable<global::System.Nullable<decimal>> __WhenAnyValue_7FFFE42C133A378F(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel obj)
    {
        // Choose receives the StalkSpeed member expression, the name, false, 5, a getter, and a
        // fallback PropertyObservable on obj.
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Nullable<decimal>>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel, global::System.Nullable<decimal>>>)(__e => __e.StalkSpeed)).Body, "StalkSpeed", false, 5, static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel)@__o).StalkSpeed, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<decimal>>(obj, "StalkSpeed", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel)@__o).StalkSpeed, invokeGetterOnSubscribe: true));
    }
    /// <summary>
    /// Forwards only the target. The watched member is UseMultipleClips, whatever lambda the call
    /// site passes.
    /// </summary>
    internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFE42C182D252F(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))]string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath]string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber]int callerLineNumber = 0)
        => __WhenAnyValue_7FFFE42C182D252F(objectToMonitor);
    /// <summary>
    /// Observes the bool UseMultipleClips on a WickCatcherTicketViewModel as one stream, with no
    /// combination and no DistinctUntilChanged step.
    /// </summary>
    private static global::System.IObservable<bool> __WhenAnyValue_7FFFE42C182D252F(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel obj)
    {
        // The fallback observable is bound to obj with the getter flag true, and Choose decides
        // between it and any plugin for UseMultipleClips.
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel, bool>>)(__e => __e.UseMultipleClips)).Body, "UseMultipleClips", false, 5, static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel)@__o).UseMultipleClips, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, "UseMultipleClips", static @__o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.WickCatcherTicketViewModel)@__o).UseMultipleClips, invokeGetterOnSubscribe: true));
    }
}
