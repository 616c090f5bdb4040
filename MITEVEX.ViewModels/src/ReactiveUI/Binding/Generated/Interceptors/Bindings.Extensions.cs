using System;
using System.Collections.Concurrent;
#pragma warning disable IL3050
#pragma warning disable IL2026
#pragma warning disable CS0108
#pragma warning disable CA1034
#pragma warning disable CA2007
#pragma warning disable SA1005
#pragma warning disable SA1116
#pragma warning disable SA1117
namespace ReactiveUI.Binding.Generated.Interceptors
{
    /// <summary>
    /// Auto-Generated Extensions for ReactiveUI.
    /// </summary>
    internal static partial class __ReactiveUIGeneratedBindings
    {
        /// <summary>
        /// Intercepted: WhenAnyValue(7d4b9bb0:MITEVEX.ViewModels/MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel.cs) at MITEVEX.ViewModels/DMA/TradeTicket/Tickets/SwarmTicketViewModel.cs:33:33.
        /// </summary>
        private static global::System.IObservable<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO?> __WhenAnyValue_000029FD7D4B9BB0(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel obj)
        {
            // Fallback source for the first link, TicketData on the concrete SwarmTicketViewModel.
            // The getter is a static lambda that casts the boxed object back, so it captures
            // nothing and needs the object to really be a SwarmTicketViewModel at run time.
            var observed = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(obj, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel)__o).TicketData, false);
            // The plugin lookup is keyed on TicketViewModelBase rather than on
            // SwarmTicketViewModel, the same type the plugin expression below is written against.
            // A null result keeps the plain PropertyObservable above.
            var plugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase), "TicketData", 5, false);
            // When a plugin was found, it receives the member expression taken as the Body of the
            // lambda __e => __e.TicketData, along with the property name and a getter. Both
            // branches produce an IObservable of TicketDataViewModel, so the rest of the chain
            // does not depend on which one was picked.
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?> observed2 = plugin is not null ? new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>>)((__e) => __e.TicketData)).Body, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, false, true) : observed;

// Two nested SwitchMapSignal steps walk TicketData, then SelectedInstrument, and the outer step
// reads OrderBook through Observable.Return. OrderBook is therefore sampled once for each
// instrument value that arrives and is not watched itself. DistinctUntilChanged drops a value
// equal to the previous one, so if TicketData changes but the new instrument carries the same
// OrderBook, nothing new reaches subscribers.
return global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO?>(((global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?, global::MITEVEX.Models.DTO.Public.SWInstrumentDTO?>)new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?, global::MITEVEX.Models.DTO.Public.SWInstrumentDTO?>(((global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>)new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>(observed2, (__parent1) =>
{
    // TicketData may be null, and the SelectedInstrument lookup below dereferences it, so this
    // branch has to run first.
    if (__parent1 is null)
{
// Supplies a null instrument instead of an observable on a missing object. The final step turns
// that null into a null OrderBook.
return new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(default!);
}

// For a non-null TicketData, Choose is given the member expression, the name and a getter for a
// plugin route, plus a ready PropertyObservable on the same object as the alternative. Unlike the
// TicketData lookup above, this decision runs again for every TicketData value the outer step
// maps.
return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose((object)(__parent1), ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>>)((__e) => __e.SelectedInstrument)).Body, "SelectedInstrument", false, 5, static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__parent1, "SelectedInstrument", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, false));
})), static (__parent2) => __parent2 is not null ? global::ReactiveUI.Primitives.Reactive.Observable.Return(__parent2.OrderBook) : global::ReactiveUI.Primitives.Reactive.Observable.Return<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO?>(default))));
        }

        /// <summary>
        /// Intercepted: WhenAnyValue(5c3be1e2:MITEVEX.ViewModels/MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel.cs) at MITEVEX.ViewModels/DMA/TradeTicket/Tickets/SwarmTicketViewModel.cs:38:25.
        /// </summary>
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_000029FD5C3BE1E2(
            this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = default)
        {
            // property1, property1Expression, callerFilePath and callerLineNumber are never read.
            // The observed path is fixed inside the builder and does not depend on the lambda
            // passed in.
            return __WhenAnyValue_000029FD5C3BE1E2(objectToMonitor);
        }

        /// <summary>
        /// Intercepted: WhenAnyValue(5c3be1e2:MITEVEX.ViewModels/MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel.cs) at MITEVEX.ViewModels/DMA/TradeTicket/Tickets/SwarmTicketViewModel.cs:38:25.
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_000029FD5C3BE1E2(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel obj)
        {
            // The root link here is ClipHelper on SwarmTicketViewModel itself. Its value is either
            // a helper object or null.
            var observed = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue?>(obj, "ClipHelper", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel)__o).ClipHelper, false);
            // Unlike the TicketData lookups, this one is keyed on SwarmTicketViewModel, the type
            // used in the plugin expression on the next line.
            var plugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel), "ClipHelper", 5, false);
            // Uses the plugin-backed observable if a plugin was found, otherwise the
            // PropertyObservable created above.
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue?> observed2 = plugin is not null ? new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue?>(plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue?>>)((__e) => __e.ClipHelper)).Body, "ClipHelper", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.SwarmTicketViewModel)__o).ClipHelper, false, true) : observed;

// The SwitchMapSignal is declared over AlgoTicketDataConversionHelper, while its source carries
// AlgoNumberOfClipsConversionHelperFomattedValue. This relies on IObservable being covariant in
// its element type. ValidateMX() runs once for each helper value emitted, and a null helper maps
// to false. Example: helper A validates true, then ClipHelper is set to helper B, which also
// validates true; DistinctUntilChanged lets only the first true through.
return global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<bool>(((global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper?, bool>)new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper?, bool>(observed2, new global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper?, global::System.IObservable<bool>>((__parent1) => __parent1 is not null ? global::ReactiveUI.Primitives.Reactive.Observable.Return(__parent1.ValidateMX()) : global::ReactiveUI.Primitives.Reactive.Observable.Return(false)))));
        }

        /// <summary>
        /// Intercepted: WhenAnyValue(7fffe5b7fcd10497:MITEVEX.ViewModels/MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase.cs) at MITEVEX.ViewModels/DMA/TradeTicket/Tickets/TicketViewModelBase.cs:380:33.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.Models.EngineModels.BuySell> __Intercept_WhenAnyValue_7FFFE5B7FCD10497(
            this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.Models.EngineModels.BuySell>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = default)
        {
            // The returned stream is typed on TicketViewModelBase, so any ticket that reaches this
            // method is routed into the same BuySell pipeline.
            return __WhenAnyValue_7FFFE5B7FCD10497(objectToMonitor);
        }

        /// <summary>
        /// Intercepted: WhenAnyValue(7fffe5b7fcd10497:MITEVEX.ViewModels/MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase.cs) at MITEVEX.ViewModels/DMA/TradeTicket/Tickets/TicketViewModelBase.cs:380:33.
        /// </summary>
        private static global::System.IObservable<global::MITEVEX.Models.EngineModels.BuySell> __WhenAnyValue_7FFFE5B7FCD10497(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase obj)
        {
            // The getter casts to TicketViewModelBase, which matches the parameter type of the
            // builder.
            var observed = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(obj, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, false);
            // The lookup arguments are identical to those in the other TicketData builders, so for
            // a given plugin registration they all make the same choice.
            var plugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase), "TicketData", 5, false);
            // Either branch yields the current TicketDataViewModel or null.
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?> observed2 = plugin is not null ? new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>>)((__e) => __e.TicketData)).Body, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, false, true) : observed;

// This path is one level deep. Each TicketData value maps to its BuySell as read at that moment,
// or to default(BuySell), the enum's zero value, when TicketData is null. Because the read is a
// snapshot, a later BuySell change on the same TicketData object only appears once TicketData
// itself emits again.
return global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<global::MITEVEX.Models.EngineModels.BuySell>(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?, global::MITEVEX.Models.EngineModels.BuySell>(observed2, (__parent1) => __parent1 is not null ? global::ReactiveUI.Primitives.Reactive.Observable.Return(__parent1.BuySell) : global::ReactiveUI.Primitives.Reactive.Observable.Return<global::MITEVEX.Models.EngineModels.BuySell>(default!)));
        }

        /// <summary>
        /// Intercepted: WhenAnyValue(7fffe5b898ba404c:MITEVEX.ViewModels/MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase.cs) at MITEVEX.ViewModels/DMA/TradeTicket/Tickets/TicketViewModelBase.cs:385:34.
        /// </summary>
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFE5B898BA404C(
            this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = default)
        {
            // Forwards to the IsLive builder, dropping the lambda and the call-site details.
            return __WhenAnyValue_7FFFE5B898BA404C(objectToMonitor);
        }

        /// <summary>
        /// Intercepted: WhenAnyValue(7fffe5b898ba404c:MITEVEX.ViewModels/MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase.cs) at MITEVEX.ViewModels/DMA/TradeTicket/Tickets/TicketViewModelBase.cs:385:34.
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_7FFFE5B898BA404C(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase obj)
        {
            // Root link: TicketData on the base ticket type, read through a static, non-capturing
            // getter.
            var observed = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(obj, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, false);
            // The same plugin lookup as the other TicketData roots.
            var plugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase), "TicketData", 5, false);
            // The plugin route, if one exists, replaces the plain observable for the whole chain.
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?> observed2 = plugin is not null ? new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>>)((__e) => __e.TicketData)).Body, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, false, true) : observed;

// A null TicketData reads as not live (false). Example: TicketData emits null, giving false; then
// a live ticket, giving true; then a second live ticket, which DistinctUntilChanged suppresses.
// Subscribers see false, then true.
return global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<bool>(((global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?, bool>)new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?, bool>(observed2, new global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?, global::System.IObservable<bool>>((__parent1) => __parent1 is not null ? global::ReactiveUI.Primitives.Reactive.Observable.Return(__parent1.IsLive) : global::ReactiveUI.Primitives.Reactive.Observable.Return(false)))));
        }

        /// <summary>
        /// Intercepted: WhenAnyValue(7fffe5b8a68a035a:MITEVEX.ViewModels/MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase.cs) at MITEVEX.ViewModels/DMA/TradeTicket/Tickets/TicketViewModelBase.cs:395:33.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.Models.EngineModels.PositionMode> __Intercept_WhenAnyValue_7FFFE5B8A68A035A(
            this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.Models.EngineModels.PositionMode>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = default)
        {
            // Forwards to the PositionMode builder, whose path runs two links deep through
            // TicketData and SelectedInstrument.
            return __WhenAnyValue_7FFFE5B8A68A035A(objectToMonitor);
        }

        /// <summary>
        /// Intercepted: WhenAnyValue(7fffe5b8a68a035a:MITEVEX.ViewModels/MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase.cs) at MITEVEX.ViewModels/DMA/TradeTicket/Tickets/TicketViewModelBase.cs:395:33.
        /// </summary>
        private static global::System.IObservable<global::MITEVEX.Models.EngineModels.PositionMode> __WhenAnyValue_7FFFE5B8A68A035A(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase obj)
        {
            // The first link is TicketData on TicketViewModelBase, the same as in the BuySell and
            // IsLive builders.
            var observed = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(obj, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, false);
            // A null plugin keeps the PropertyObservable created above.
            var plugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase), "TicketData", 5, false);
            // Selects the root observable that feeds both SwitchMapSignal steps below.
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?> observed2 = plugin is not null ? new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>>)((__e) => __e.TicketData)).Body, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, false, true) : observed;

// PositionMode comes from the instrument, not from the ticket. A null TicketData and a null
// SelectedInstrument both end as default(PositionMode), so a missing instrument and an instrument
// whose mode is the zero value emit the same thing.
return global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<global::MITEVEX.Models.EngineModels.PositionMode>(((global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?, global::MITEVEX.Models.EngineModels.PositionMode>)new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?, global::MITEVEX.Models.EngineModels.PositionMode>(((global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>)new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>(observed2, (__parent1) =>
{
    // This guard lets the chain tolerate a ticket with no TicketData attached.
    if (__parent1 is null)
{
// A null instrument flows on and is turned into default(PositionMode) by the outer step.
return new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(default!);
}

// The plugin-or-fallback choice for SelectedInstrument is made per TicketData object, so replacing
// TicketData builds a new inner source bound to the new object.
return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose((object)(__parent1), ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>>)((__e) => __e.SelectedInstrument)).Body, "SelectedInstrument", false, 5, static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__parent1, "SelectedInstrument", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, false));
})), static (__parent2) => __parent2 is not null ? global::ReactiveUI.Primitives.Reactive.Observable.Return(__parent2.PositionMode) : global::ReactiveUI.Primitives.Reactive.Observable.Return<global::MITEVEX.Models.EngineModels.PositionMode>(default!))));
        }

        /// <summary>
        /// Intercepted: WhenAnyValue(7b1ced52:MITEVEX.ViewModels/MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.OrderTicketViewModelBase.cs) at MITEVEX.ViewModels/DMA/TradeTicket/Tickets/OrderTicketViewModelBase.cs:40:21.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.WebService.Models.ExchangeName> __Intercept_WhenAnyValue_000030437B1CED52(
            this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.OrderTicketViewModelBase objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.OrderTicketViewModelBase, global::MITEVEX.WebService.Models.ExchangeName>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = default)
        {
            // Forwards to the Exchange builder for OrderTicketViewModelBase; only the monitored
            // object is passed on.
            return __WhenAnyValue_000030437B1CED52(objectToMonitor);
        }

        /// <summary>
        /// Intercepted: WhenAnyValue(7b1ced52:MITEVEX.ViewModels/MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.OrderTicketViewModelBase.cs) at MITEVEX.ViewModels/DMA/TradeTicket/Tickets/OrderTicketViewModelBase.cs:40:21.
        /// </summary>
        private static global::System.IObservable<global::MITEVEX.WebService.Models.ExchangeName> __WhenAnyValue_000030437B1CED52(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.OrderTicketViewModelBase obj)
        {
            // The fallback getter casts to OrderTicketViewModelBase, but the plugin route below
            // casts to TicketViewModelBase. That route therefore needs obj to also be a
            // TicketViewModelBase at run time.
            var observed = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(obj, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.OrderTicketViewModelBase)__o).TicketData, false);
            // The plugin search uses TicketViewModelBase, not OrderTicketViewModelBase, matching
            // the expression given to the plugin.
            var plugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase), "TicketData", 5, false);
            // Both branches expose TicketData, or null, as the root of the chain.
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?> observed2 = plugin is not null ? new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>>)((__e) => __e.TicketData)).Body, "TicketData", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, false, true) : observed;

// Exchange is read from the selected instrument once for each instrument value. A missing ticket
// or a missing instrument yields default(ExchangeName), and repeated equal exchanges are collapsed
// by DistinctUntilChanged.
return global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<global::MITEVEX.WebService.Models.ExchangeName>(((global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?, global::MITEVEX.WebService.Models.ExchangeName>)new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?, global::MITEVEX.WebService.Models.ExchangeName>(((global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>)new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>(observed2, (__parent1) =>
{
    // Stops the chain from reading SelectedInstrument on a null TicketData.
    if (__parent1 is null)
{
// Passes a null instrument on, which the outer step maps to the default ExchangeName.
return new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(default!);
}

// SelectedInstrument is observed on the current TicketData through Choose, with a
// PropertyObservable ready as the alternative source.
return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose((object)(__parent1), ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>>)((__e) => __e.SelectedInstrument)).Body, "SelectedInstrument", false, 5, static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__parent1, "SelectedInstrument", static (__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, false));
})), static (__parent2) => __parent2 is not null ? global::ReactiveUI.Primitives.Reactive.Observable.Return(__parent2.Exchange) : global::ReactiveUI.Primitives.Reactive.Observable.Return<global::MITEVEX.WebService.Models.ExchangeName>(default!))));
        }

        /// <summary>
        /// Intercepted: WhenAnyValue(7ffff6b6250755af:MITEVEX.ViewModels/MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.AlgoTicketViewModelBase.cs) at MITEVEX.ViewModels/DMA/TradeTicket/Tickets/AlgoTicketViewModelBase.cs:68:21.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.WebService.Models.ExchangeName> __Intercept_WhenAnyValue_7FFFF6B6250755AF(
            this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.AlgoTicketViewModelBase objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.AlgoTicketViewModelBase, global::MITEVEX.WebService.Models.ExchangeName>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = default)
        {
            // Forwards to the AlgoTicketViewModelBase Exchange builder with the matching suffix;
            // as in the other forwarders, the lambda and caller details are ignored.
            return __WhenAnyValue_7FFFF6B6250755AF(objectToMonitor);
        }
    }
}
