/*
 * Supplies WhenAnyValue-shaped extension methods for several view models, each returning an
 * observable of one property value. Some values are read straight off the monitored object; others
 * are reached on TradeTicketViewModel through the path Tickets, then TicketData, then a leaf
 * property. Each internal interceptor passes only its objectToMonitor to a private builder with
 * the same hash suffix, and that builder assembles the observable. Chained builders nest two
 * SwitchMapSignal instances and end with DistinctUntilChanged, while single-level builders return
 * one PluginObservationSource.Choose result. No fields or shared state exist, so every call
 * constructs new observable objects.
 */
#nullable enable
#pragma warning disable

namespace ReactiveUI.Binding.Generated.Interceptors
{
    using global::ReactiveUI.Primitives.Reactive;

    /// <summary>
    /// Generated interceptors.
    /// </summary>
    internal static partial class __ReactiveUIGeneratedBindings
    {
        /// <summary>
        /// Builds an observable of SelectedQuantity on obj.Tickets.TicketData. The outer
        /// SwitchMapSignal takes the inner TicketData signal plus a selector for the leaf, and the
        /// inner one takes the Tickets observable plus a selector for TicketData. Example: with
        /// both parents set and SelectedQuantity emitted as 5, 5, 7, DistinctUntilChanged lets
        /// subscribers see 5 then 7. If Tickets is null, the first selector short-circuits and null
        /// flows through as the quantity, with no member access on the null object.
        /// </summary>
        private static global::System.IObservable<decimal?> __WhenAnyValue_7FFFDAE2FDAACB07(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel obj)
        {
            // For the Tickets level, the affinity checker is asked about TradeTicketViewModel and
            // the "Tickets" name with the SmallChangeSetWithNoDependentObservables affinity. The
            // `is ICreatesObservableForProperty` pattern both tests and binds the result. Any
            // other result, null included, fails the pattern and selects the plain
            // PropertyObservable instead. The expression tree's Body and the string name must both
            // name Tickets, and the getter casts its object argument, so a mismatched type would
            // throw InvalidCastException. The selectors are static lambdas, so they cannot capture
            // obj and depend only on their parent argument.
            return new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>(
                new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(
                    global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel), "Tickets", global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables, false) is global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __plugin_8cf361ae 
                        ? new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel>(__plugin_8cf361ae, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel>>)(__e => __e.Tickets)).Body, "Tickets", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel)__o).Tickets, false, true) 
                        : new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel>(obj, "Tickets", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel)__o).Tickets, false), 
                    static (__parent1) => __parent1 == null
                        ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(null)
                        : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(
                            __parent1,
                            ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body,
                            "TicketData",
                        false,
                        global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables,
                        __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel)__o).TicketData,
                            new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(__parent1, "TicketData", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel)__o).TicketData, false))),
                    static __parent2 => __parent2 == null
                        ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::System.Nullable<decimal>>(null)
                        : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(
                            __parent2,
                            ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>>)(__e => __e.SelectedQuantity)).Body,
                            "SelectedQuantity",
                            false,
                            global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables,
                            __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedQuantity,
                            new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<decimal>>(__parent2, "SelectedQuantity", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedQuantity, false)))
                .DistinctUntilChanged();
        }

        /// <summary>
        /// Builds an observable of SelectedRiskQuantity reached through obj.Tickets.TicketData,
        /// with the same two-level structure as the SelectedQuantity builder. Only the leaf
        /// expression, name and getter differ. An edit to how Tickets or TicketData is observed has
        /// to be repeated in each chained builder, because none of them share a helper.
        /// </summary>
        private static global::System.IObservable<global::System.Nullable<decimal>> __WhenAnyValue_7FFFDAE2E015CCD3(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel obj)
        {
            // In the second selector, a null TicketData yields an ImmediateReturnSignal of null.
            // Downstream, a missing ticket is therefore indistinguishable from a real
            // SelectedRiskQuantity that is null. The string "SelectedRiskQuantity" and the
            // expression body are passed separately, so renaming the property means updating both
            // the expression and every literal.
            return new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>(
                new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(
                    global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel), "Tickets", global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables, false) is global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __plugin_05da3fd6 
                        ? new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel>(__plugin_05da3fd6, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel>>)(__e => __e.Tickets)).Body, "Tickets", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel)__o).Tickets, false, true) 
                        : new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel>(obj, "Tickets", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel)__o).Tickets, false), 
                    static (__parent1) => __parent1 == null
                        ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(null)
                        : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(
                            __parent1,
                            ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body,
                            "TicketData",
                        false,
                        global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables,
                        __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel)__o).TicketData,
                            new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(__parent1, "TicketData", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel)__o).TicketData, false))),
                    static __parent2 => __parent2 == null
                        ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::System.Nullable<decimal>>(null)
                        : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(
                            __parent2,
                            ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>>)(__e => __e.SelectedRiskQuantity)).Body,
                            "SelectedRiskQuantity",
                            false,
                            global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables,
                            __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedRiskQuantity,
                            new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<decimal>>(__parent2, "SelectedRiskQuantity", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedRiskQuantity, false)))
                .DistinctUntilChanged();
        }

        /// <summary>
        /// Interceptor entry point whose signature matches a WhenAnyValue call taking one property
        /// expression on TradeTicketViewModel. The CallerArgumentExpression, CallerFilePath and
        /// CallerLineNumber attributes make the compiler fill those strings and the line number at
        /// each call site, so callers normally pass only the lambda.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.Models.EngineModels.BuySell> __Intercept_WhenAnyValue_7FFFDAE2BA067BB6(
            this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel, global::MITEVEX.Models.EngineModels.BuySell>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))]
            global::System.String property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] global::System.String callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] global::System.Int32 callerLineNumber = 0)
        {
            // Only objectToMonitor reaches the builder, and the property1 lambda is not evaluated.
            // The observed path is therefore fixed to Tickets.TicketData.BuyOrSell by the builder,
            // whatever expression the caller wrote.
            return __WhenAnyValue_7FFFDAE2BA067BB6(objectToMonitor);
        }

        /// <summary>
        /// Builds an observable of BuyOrSell on obj.Tickets.TicketData. Each Tickets value goes to
        /// the first selector, and each TicketData value goes to the second selector. Repeated
        /// equal BuyOrSell values are dropped by the trailing DistinctUntilChanged.
        /// </summary>
        private static global::System.IObservable<global::MITEVEX.Models.EngineModels.BuySell> __WhenAnyValue_7FFFDAE2BA067BB6(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel obj)
        {
            // Unlike the decimal and view-model builders, the null-TicketData branch returns an
            // ImmediateReturnSignal of `default` rather than null, because BuySell is not declared
            // nullable here. Subscribers see that default whenever Tickets or TicketData is null.
            // That value cannot be told apart from a real BuyOrSell equal to it.
            return new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.Models.EngineModels.BuySell>(
                new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(
                    global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel), "Tickets", global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables, false) is global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __plugin_bf8e415a 
                        ? new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel>(__plugin_bf8e415a, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel>>)(__e => __e.Tickets)).Body, "Tickets", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel)__o).Tickets, false, true) 
                        : new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel>(obj, "Tickets", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel)__o).Tickets, false), 
                    static (__parent1) => __parent1 == null
                        ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(null)
                        : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(
                            __parent1,
                            ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body,
                            "TicketData",
                        false,
                        global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables,
                        __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel)__o).TicketData,
                            new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(__parent1, "TicketData", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel)__o).TicketData, false))),
                    static __parent2 => __parent2 == null
                        ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.Models.EngineModels.BuySell>(default)
                        : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(
                            __parent2,
                            ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.Models.EngineModels.BuySell>>)(__e => __e.BuyOrSell)).Body,
                            "BuyOrSell",
                            false,
                            global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables,
                            __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).BuyOrSell,
                            new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.Models.EngineModels.BuySell>(__parent2, "BuyOrSell", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).BuyOrSell, false)))
                .DistinctUntilChanged();
        }

        /// <summary>
        /// Interceptor entry point for a single-expression WhenAnyValue call on
        /// TradeTicketViewModel that yields an InstrumentViewModel. The caller-info parameters are
        /// filled by the compiler, and only objectToMonitor affects the returned observable.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel> __Intercept_WhenAnyValue_7FFFDAE2B8411D1B(
            this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))]
            global::System.String property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] global::System.String callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] global::System.Int32 callerLineNumber = 0)
        {
            // The returned observable comes straight from the builder without further operators,
            // so its null and duplicate handling is whatever that builder applies.
            return __WhenAnyValue_7FFFDAE2B8411D1B(objectToMonitor);
        }

        /// <summary>
        /// Builds an observable of Instrument reached through obj.Tickets.TicketData. The
        /// InstrumentViewModel passes through DistinctUntilChanged, so a new emission reaches
        /// subscribers only when the value differs from the previous one under that operator's
        /// comparison.
        /// </summary>
        private static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel> __WhenAnyValue_7FFFDAE2B8411D1B(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel obj)
        {
            // A null Tickets or TicketData yields an ImmediateReturnSignal carrying a null
            // InstrumentViewModel. Consumers of this stream must therefore expect null even though
            // the declared element type has no nullable annotation.
            return new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(
                new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(
                    global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel), "Tickets", global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables, false) is global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __plugin_d3a636a3 
                        ? new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel>(__plugin_d3a636a3, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel>>)(__e => __e.Tickets)).Body, "Tickets", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel)__o).Tickets, false, true) 
                        : new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel>(obj, "Tickets", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel)__o).Tickets, false), 
                    static (__parent1) => __parent1 == null
                        ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(null)
                        : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(
                            __parent1,
                            ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body,
                            "TicketData",
                        false,
                        global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables,
                        __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel)__o).TicketData,
                            new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(__parent1, "TicketData", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel)__o).TicketData, false))),
                    static __parent2 => __parent2 == null
                        ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>(null)
                        : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(
                            __parent2,
                            ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>>)(__e => __e.Instrument)).Body,
                            "Instrument",
                            false,
                            global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables,
                            __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).Instrument,
                            new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__parent2, "Instrument", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).Instrument, false)))
                .DistinctUntilChanged();
        }

        /// <summary>
        /// Interceptor entry point for a WhenAnyValue call on ScaleTicketViewModel whose property
        /// yields an IReadOnlyList of decimal. The expression and caller-info arguments are
        /// accepted to match that call shape, and only objectToMonitor is forwarded.
        /// </summary>
        internal static global::System.IObservable<global::System.Collections.Generic.IReadOnlyList<decimal>> __Intercept_WhenAnyValue_7FFFF876692B72AF(
            this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel, global::System.Collections.Generic.IReadOnlyList<decimal>>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))]
            global::System.String property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] global::System.String callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] global::System.Int32 callerLineNumber = 0)
        {
            // The result is returned unchanged, so emitted list instances reach subscribers as the
            // underlying observable produces them.
            return __WhenAnyValue_7FFFF876692B72AF(objectToMonitor);
        }

        /// <summary>
        /// Single-level builder: PreviewPriceLevels is read directly off obj, so no SwitchMapSignal
        /// or parent null check is involved. Unlike the chained builders, no DistinctUntilChanged
        /// is appended here. Any repeated emission from the chosen source reaches subscribers.
        /// </summary>
        private static global::System.IObservable<global::System.Collections.Generic.IReadOnlyList<decimal>> __WhenAnyValue_7FFFF876692B72AF(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel obj)
        {
            // Choose receives the monitored object, the expression body, the "PreviewPriceLevels"
            // name, the affinity and a casting getter, together with a ready-built
            // PropertyObservable. That PropertyObservable's final argument is true, whereas every
            // PropertyObservable inside the chained builders passes false. Copying one form into
            // the other therefore changes that argument.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(
                obj,
                ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel, global::System.Collections.Generic.IReadOnlyList<decimal>>>)(__e => __e.PreviewPriceLevels)).Body,
                "PreviewPriceLevels",
                false,
                global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables,
                __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel)__o).PreviewPriceLevels,
                new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Collections.Generic.IReadOnlyList<decimal>>(obj, "PreviewPriceLevels", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel)__o).PreviewPriceLevels, true)
            );
        }

        /// <summary>
        /// Interceptor entry point for a WhenAnyValue call on ScaleTicketViewModel yielding a bool.
        /// As with the others, the lambda and caller details satisfy the call shape, and the
        /// observable depends only on objectToMonitor.
        /// </summary>
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFF876B0E87E81(
            this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel, bool>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))]
            global::System.String property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] global::System.String callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] global::System.Int32 callerLineNumber = 0)
        {
            // Forwards to the IsOffBook builder and returns its observable as is.
            return __WhenAnyValue_7FFFF876B0E87E81(objectToMonitor);
        }

        /// <summary>
        /// Single-level builder for IsOffBook on obj. With no DistinctUntilChanged, a source that
        /// emits true, true, false passes all three values on.
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_7FFFF876B0E87E81(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel obj)
        {
            // The getter casts its object argument to ScaleTicketViewModel before reading
            // IsOffBook, so it only works with instances of that type. The expression body, the
            // name string and the getter must all refer to the same property for the plugin route
            // and the PropertyObservable to agree.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(
                obj,
                ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel, bool>>)(__e => __e.IsOffBook)).Body,
                "IsOffBook",
                false,
                global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables,
                __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel)__o).IsOffBook,
                new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, "IsOffBook", __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.ScaleTicketViewModel)__o).IsOffBook, true)
            );
        }

        /// <summary>
        /// Interceptor entry point for a WhenAnyValue call on HelpViewModel yielding a bool. It has
        /// the same parameter layout as the trade-ticket interceptors, with compiler-filled caller
        /// details.
        /// </summary>
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFFEA41CD9FAD0(
            this global::MITEVEX.ViewModels.ViewModels.Help.HelpViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Help.HelpViewModel, bool>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))]
            global::System.String property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] global::System.String callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] global::System.Int32 callerLineNumber = 0)
        {
            // Passes only objectToMonitor on to the IsGuest builder.
            return __WhenAnyValue_7FFFFEA41CD9FAD0(objectToMonitor);
        }

        /// <summary>
        /// Single-level builder for IsGuest on HelpViewModel. The result is whatever Choose
        /// returns, without the null short-circuit or duplicate filtering used in the chained
        /// builders.
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_7FFFFEA41CD9FAD0(global::MITEVEX.ViewModels.ViewModels.Help.HelpViewModel obj)
        {
            // The arguments follow the same order as the ScaleTicketViewModel builders: object,
            // expression body, name, false, affinity, getter, and a PropertyObservable whose last
            // argument is true. The name string "IsGuest" appears twice and must match the
            // expression if the property is renamed.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(
                obj,
                ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Help.HelpViewModel, bool>>)(__e => __e.IsGuest)).Body,
                "IsGuest",
                false,
                global::ReactiveUI.ObservableMonitorAffinity.SmallChangeSetWithNoDependentObservables,
                __o => ((global::MITEVEX.ViewModels.ViewModels.Help.HelpViewModel)__o).IsGuest,
                new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, "IsGuest", __o => ((global::MITEVEX.ViewModels.ViewModels.Help.HelpViewModel)__o).IsGuest, true)
            );
        }

        /// <summary>
        /// Interceptor entry point for a WhenAnyValue call on HyperLiquidApiKeyFieldsViewModel
        /// yielding a string. It has the same signature pattern and caller-info attributes as the
        /// other interceptors.
        /// </summary>
        internal static global::System.IObservable<string> __Intercept_WhenAnyValue_7FFFFB7FC155119D(
            this global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidApiKeyFieldsViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidApiKeyFieldsViewModel, string>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))]
            global::System.String property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] global::System.String callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] global::System.Int32 callerLineNumber = 0)
        {
            // Hands objectToMonitor to the builder with the matching hash suffix and returns that
            // observable unchanged.
            return __WhenAnyValue_7FFFFB7FC155119D(objectToMonitor);
        }
    }
}
#nullable restore
#pragma warning restore
