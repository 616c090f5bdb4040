/*
 * Builds change-notification streams for properties of the limit, market and POV trade ticket view
 * models. Each __Intercept_WhenAnyValue_ extension method has the shape of a WhenAnyValue call and
 * passes only the monitored object on to the private __WhenAnyValue_ builder with the same suffix.
 * Single-property builders give PluginObservationSource.Choose the lambda's expression body
 * together with a PropertyObservable over the same getter. Chained builders pick a source for the
 * root property with FindHigherAffinityPlugin, then step through nested properties with
 * SwitchMapSignal, put in a fixed value when an intermediate object is null, and end with
 * DistinctUntilChanged. Every method is static and keeps no fields, so each call builds a new
 * pipeline.
 */
namespace ReactiveUI.Binding.Generated.Interceptors;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.Models.DTO.Public;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives;
using ReactiveUI.Binding.Observables;
using ReactiveUI.Binding.Fallback;
using System;
using System.Linq.Expressions;
using ReactiveUI.Primitives.Advanced;

internal static partial class __ReactiveUIGeneratedBindings
{
    /// <summary>
    /// Observes SelectedTimeInForce on a limit ticket. Choose receives both the expression body of
    /// the property lambda and a ready PropertyObservable reading the same property, and returns
    /// the stream it selects. Nothing here handles a null obj, so obj must be a live instance.
    /// </summary>
    private static System.IObservable<MITEVEX.Models.EngineModels.TimeInForce> __WhenAnyValue_0000265A5135746E(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel obj) => ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(obj, ((System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel, MITEVEX.Models.EngineModels.TimeInForce>>)(__e => __e.SelectedTimeInForce)).Body, "SelectedTimeInForce", false, 5, __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel)__o).SelectedTimeInForce, (System.IObservable<MITEVEX.Models.EngineModels.TimeInForce>)new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<MITEVEX.Models.EngineModels.TimeInForce>(obj, "SelectedTimeInForce", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel)__o).SelectedTimeInForce, true));

/// <summary>
/// Extension entry point for observing a bool on a limit ticket. The returned stream depends only
/// on objectToMonitor, and its contents come from the IsLimitPriceValid builder below.
/// </summary>
internal static IObservable<bool> __Intercept_WhenAnyValue_0000265A8A6C45BA(
    this MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel objectToMonitor,
    System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel, bool>> property1,
    [CallerArgumentExpression(nameof(property1))] string property1Expression = "",
    [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        // Delegates to the builder with the matching suffix. Keep the two suffixes paired if
        // either is renamed.
        return __WhenAnyValue_0000265A8A6C45BA(objectToMonitor);
    }
    /// <summary>
    /// Streams IsLimitPriceValid from the limit ticket. It is built the same way as the
    /// SelectedTimeInForce stream, with the getter cast to LimitOrderTicketViewModel in both the
    /// Choose argument and the fallback PropertyObservable.
    /// </summary>
    private static System.IObservable<bool> __WhenAnyValue_0000265A8A6C45BA(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel obj) => ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(obj, ((System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel, bool>>)(__e => __e.IsLimitPriceValid)).Body, "IsLimitPriceValid", false, 5, __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel)__o).IsLimitPriceValid, (System.IObservable<bool>)new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, "IsLimitPriceValid", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel)__o).IsLimitPriceValid, true));

/// <summary>
/// Entry point for observing the instrument DTO of a market ticket. The expression argument has no
/// effect on the result, which always comes from the TicketData.SelectedInstrument chain built
/// below.
/// </summary>
internal static System.IObservable<MITEVEX.Models.DTO.Public.SWInstrumentDTO> __Intercept_WhenAnyValue_000005375B15537C(
        this MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel objectToMonitor,
        System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel, MITEVEX.Models.DTO.Public.SWInstrumentDTO>> property1,
        [CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
{
    // Returns the three-level chain from the matching builder.
    return __WhenAnyValue_000005375B15537C(objectToMonitor);
}
/// <summary>
/// Follows the path TicketData, then SelectedInstrument, then InternalInstrumentDTO, and emits a
/// new DTO when any link changes. A null TicketData or a null SelectedInstrument makes the stream
/// yield a default DTO instead of failing.
/// </summary>
private static System.IObservable<MITEVEX.Models.DTO.Public.SWInstrumentDTO> __WhenAnyValue_000005375B15537C(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel obj)
{
    // Plain property observable over TicketData, built first as the candidate root source. It
    // becomes s only when no plugin handler is found.
    System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> c = new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, "TicketData", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel)__o).TicketData, false);
    // Looks up a plugin for TicketData on TicketViewModelBase, the type the TicketData lambda is
    // written against. The fallback on the previous line casts to the concrete
    // MarketOrderTicketViewModel instead.
    var handler = ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase), "TicketData", 5, false);
    System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> s;
    // A non-null handler switches the root to a PluginPropertyObservable. With no handler, the
    // plain observable c is used. Only one of the two reaches the pipeline.
    if (handler is not null)
    {
        // The plugin-based root receives the handler, the object, the TicketData expression body
        // and a getter, so the handler and the plain fallback read the same property.
        System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> f = new ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(handler, obj, ((System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body, "TicketData", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, false, true);
        s = f;
    }
    else
    {
        // No plugin matched, so TicketData is watched through the plain PropertyObservable.
        s = c;
    }

    // The inner SwitchMapSignal maps each TicketData value to a stream of its SelectedInstrument,
    // or to an immediate null when TicketData is null. The outer one maps each InstrumentViewModel
    // to a DelegatedObservable that attaches a handler to OnChange, detaches it again, and reads
    // value.InternalInstrumentDTO whenever it produces a value, ignoring the event argument. A
    // null instrument gives an immediate default DTO. DistinctUntilChanged then drops repeats, so
    // a null TicketData followed by a null SelectedInstrument yields one default, not two.
    return ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<MITEVEX.Models.DTO.Public.SWInstrumentDTO>(new ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel, MITEVEX.Models.DTO.Public.SWInstrumentDTO>(new ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(s, __parent1 => __parent1 is null ? new ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(null!) : ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__parent1, ((System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>>)(__e => __e.SelectedInstrument)).Body, "SelectedInstrument", false, 5, __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__parent1, "SelectedInstrument", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, false))), value => value is not null ? new ReactiveUI.Binding.Reactive.Observables.DelegatedObservable<MITEVEX.Models.DTO.Public.SWInstrumentDTO>(h => value.OnChange += h, h => value.OnChange -= h, __returnValue => value.InternalInstrumentDTO) : new ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<MITEVEX.Models.DTO.Public.SWInstrumentDTO>(default(MITEVEX.Models.DTO.Public.SWInstrumentDTO)!)));
}
/// <summary>
/// Entry point for the first MaxSlippage flag on a market ticket. It returns the
/// IsEnabled-or-HasValue stream.
/// </summary>
internal static System.IObservable<bool> __Intercept_WhenAnyValue_000005377C36A568(
        this MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel objectToMonitor,
        System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel, bool>> property1,
        [CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
{
    // Forwards to the builder that combines the flags with p1 || p2.
    return __WhenAnyValue_000005377C36A568(objectToMonitor);
}
/// <summary>
/// Entry point for the second MaxSlippage flag on a market ticket. It returns the stream that
/// combines the flags with !p1 || p2.
/// </summary>
internal static System.IObservable<bool> __Intercept_WhenAnyValue_00000537CE0A54EB(
        this MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel objectToMonitor,
        System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel, bool>> property1,
        [CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
{
    // Forwards to the builder that combines the flags with !p1 || p2.
    return __WhenAnyValue_00000537CE0A54EB(objectToMonitor);
}
/// <summary>
/// Watches MaxSlippage, an OptionalTicketParameter of nullable decimal, and reduces its two flags
/// to one bool. The root source is chosen the same way as for TicketData, but against
/// MarketOrderTicketViewModel.
/// </summary>
private static System.IObservable<bool> __WhenAnyValue_000005377C36A568(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel obj)
{
    // Fallback root observable over MaxSlippage, used when the affinity lookup returns null.
    System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>> c = new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>>(obj, "MaxSlippage", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel)__o).MaxSlippage, false);
    // The plugin lookup here targets MarketOrderTicketViewModel, the same type the MaxSlippage
    // lambda below is written against.
    var handler = ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel), "MaxSlippage", 5, false);
    System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>> s;
    // As with TicketData, a found handler replaces the plain observable as the source of
    // MaxSlippage values.
    if (handler is not null)
    {
        // Builds the plugin-based MaxSlippage root from the handler, the expression body and the
        // getter.
        System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>> f = new ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>>(handler, obj, ((System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel, MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>>>)(__e => __e.MaxSlippage)).Body, "MaxSlippage", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel)__o).MaxSlippage, false, true);
        s = f;
    }
    else
    {
        s = c;
    }

    // Emits IsEnabled || HasValue, and true when MaxSlippage is null. For example, IsEnabled false
    // with HasValue false gives false. IsEnabled and HasValue are both observed, so a change to
    // either one alone emits the new result.
    return ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<bool>(new ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>, bool>(s, __parent1 => __parent1 is not null ? ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest<bool, bool, bool>(ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(__parent1, ((System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>, bool>>)(__e => __e.IsEnabled)).Body, "IsEnabled", false, 5, __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)__o).IsEnabled, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(__parent1, "IsEnabled", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)__o).IsEnabled, false)), ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(__parent1, ((System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>, bool>>)(__e => __e.HasValue)).Body, "HasValue", false, 5, __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)__o).HasValue, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(__parent1, "HasValue", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)__o).HasValue, false)), (p1, p2) => p1 || p2) : new ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<bool>(true)));
}

    /// <summary>
    /// Same pipeline as the builder above except for the combining function. It emits !IsEnabled ||
    /// HasValue, so it is false only when the parameter is enabled but has no value.
    /// </summary>
    private static System.IObservable<bool> __WhenAnyValue_00000537CE0A54EB(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel obj)
{
    // Fallback MaxSlippage observable for this second flag stream. It is built separately, so this
    // stream shares no source object with the first.
    System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>> c = new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>>(obj, "MaxSlippage", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel)__o).MaxSlippage, false);
    // Affinity lookup for MaxSlippage on the market ticket type, repeated for this pipeline.
    var handler = ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel), "MaxSlippage", 5, false);
    System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>> s;
    if (handler is not null)
    {
        // Plugin-based MaxSlippage root, used when the lookup above returns a handler.
        System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>> f = new ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>>(handler, obj, ((System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel, MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>>>)(__e => __e.MaxSlippage)).Body, "MaxSlippage", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.MarketOrderTicketViewModel)__o).MaxSlippage, false, true);
        s = f;
    }
    else
    {
        s = c;
    }

    // CombineLatest joins the IsEnabled and HasValue streams of the current MaxSlippage into !p1
    // || p2. For example, IsEnabled false gives true, IsEnabled true with HasValue false gives
    // false, and both true gives true. A null MaxSlippage gives an immediate true.
    // DistinctUntilChanged keeps consecutive equal results from being emitted twice, so a change
    // in HasValue while IsEnabled is false produces no new value.
    return ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<bool>(new ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>, bool>(s, __parent1 => __parent1 is not null ? ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest<bool, bool, bool>(ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(__parent1, ((System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>, bool>>)(__e => __e.IsEnabled)).Body, "IsEnabled", false, 5, __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)__o).IsEnabled, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(__parent1, "IsEnabled", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)__o).IsEnabled, false)), ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(__parent1, ((System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>, bool>>)(__e => __e.HasValue)).Body, "HasValue", false, 5, __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)__o).HasValue, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(__parent1, "HasValue", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<decimal?>)__o).HasValue, false)), (p1, p2) => !p1 || p2) : new ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<bool>(true)));
}
/// <summary>
/// Entry point for the instrument DTO of a POV ticket. Only objectToMonitor shapes the result.
/// </summary>
internal static System.IObservable<MITEVEX.Models.DTO.Public.SWInstrumentDTO> __Intercept_WhenAnyValue_00001410C641FD13(
        this MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.POVTicketViewModel objectToMonitor,
        System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.POVTicketViewModel, MITEVEX.Models.DTO.Public.SWInstrumentDTO>> property1,
        [CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
{
    // Returns the POV copy of the TicketData-to-DTO chain.
    return __WhenAnyValue_00001410C641FD13(objectToMonitor);
}
/// <summary>
/// Same three-level chain as the market ticket version, with the fallback getter cast to
/// POVTicketViewModel. Null handling and the default DTO result are the same as in that version.
/// </summary>
private static System.IObservable<MITEVEX.Models.DTO.Public.SWInstrumentDTO> __WhenAnyValue_00001410C641FD13(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.POVTicketViewModel obj)
{
    // Plain TicketData observable on the POV ticket, kept as the root when no plugin claims the
    // property.
    System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> c = new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, "TicketData", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.POVTicketViewModel)__o).TicketData, false);
    // The lookup is keyed on TicketViewModelBase and TicketData, the same as for the market
    // ticket, so both ticket kinds resolve a handler against the base type.
    var handler = ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase), "TicketData", 5, false);
    System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> s;
    // Picks the plugin-based root when a handler exists, and otherwise the plain one.
    if (handler is not null)
    {
        // Plugin-based TicketData root for the POV ticket, using the base-type expression and
        // getter.
        System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> f = new ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(handler, obj, ((System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body, "TicketData", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, false, true);
        s = f;
    }
    else
    {
        // No plugin handler was found, so the plain observable c becomes the POV ticket's
        // TicketData source.
        s = c;
    }

    // Maps TicketData to SelectedInstrument and then to InternalInstrumentDTO through two
    // SwitchMapSignal stages, re-reading the DTO on each OnChange of the instrument. A null at
    // either level yields the immediate null or default value, and repeated equal DTOs are
    // filtered out.
    return ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<MITEVEX.Models.DTO.Public.SWInstrumentDTO>(new ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel, MITEVEX.Models.DTO.Public.SWInstrumentDTO>(new ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(s, __parent1 => __parent1 is null ? new ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(null!) : ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__parent1, ((System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>>)(__e => __e.SelectedInstrument)).Body, "SelectedInstrument", false, 5, __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__parent1, "SelectedInstrument", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, false))), value => value is not null ? new ReactiveUI.Binding.Reactive.Observables.DelegatedObservable<MITEVEX.Models.DTO.Public.SWInstrumentDTO>(h => value.OnChange += h, h => value.OnChange -= h, __returnValue => value.InternalInstrumentDTO) : new ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<MITEVEX.Models.DTO.Public.SWInstrumentDTO>(default(MITEVEX.Models.DTO.Public.SWInstrumentDTO)!)));
}
/// <summary>
/// Entry point for observing TicketData itself on a POV ticket. It returns the single-level stream
/// from the builder below.
/// </summary>
internal static System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> __Intercept_WhenAnyValue_000014114FECE252(
        this MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.POVTicketViewModel objectToMonitor,
        System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.POVTicketViewModel, MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>> property1,
        [CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
{
    // Forwards to the single-property TicketData builder.
    return __WhenAnyValue_000014114FECE252(objectToMonitor);
}
/// <summary>
/// Choose receives an expression typed against TicketViewModelBase and a getter cast to
/// TicketViewModelBase, while the fallback PropertyObservable casts to POVTicketViewModel. Both
/// read the same TicketData property of obj. The TicketData value is emitted as is, with no null
/// substitution or DistinctUntilChanged at this level.
/// </summary>
private static System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> __WhenAnyValue_000014114FECE252(MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.POVTicketViewModel obj) => ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(obj, ((System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body, "TicketData", false, 5, __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, (System.IObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>)new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, "TicketData", __o => ((MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.POVTicketViewModel)__o).TicketData, true));
}
