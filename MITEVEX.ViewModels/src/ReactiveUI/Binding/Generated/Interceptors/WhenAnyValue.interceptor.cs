/*
 * Builds change-notification observables for properties of several trade-ticket view models, and
 * suppresses warnings up to the matching restore at the end. Each internal __Intercept_ extension
 * method takes one view-model type, ignores its expression and caller-information arguments, and
 * passes only the monitored object to a private __WhenAnyValue_ builder. For each observed
 * property, a builder creates a PropertyObservable, asks ObservationAffinityChecker for a plugin
 * with higher affinity, and uses a PluginPropertyObservable instead when the checker finds one.
 * Several properties are merged into a PropertyValues tuple with CombineLatest. Property chains
 * nest SwitchMapSignal selectors that fall back to a default value on a null link. The builders
 * share no state, and every call builds new observables.
 */
#pragma warning disable
namespace ReactiveUI.Binding.Generated.Interceptors
{
    static internal partial class __ReactiveUIGeneratedBindings
    {
        /// <summary>
        /// Watches three boolean validity flags on a BusyBastardTicketViewModel and merges them
        /// into one PropertyValues&lt;bool, bool, bool&gt; stream. The observable for each flag is
        /// chosen on its own, so one flag can be read through a plugin while another uses the plain
        /// PropertyObservable. The three blocks are identical apart from the property name, and the
        /// position of each block fixes which tuple slot that flag fills.
        /// </summary>
        static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<bool, bool, bool>> __WhenAnyValue_7FFFF856E6108F5A(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel obj)
        {
            // The fallback observable is built before the plugin check. It is used only when
            // FindHigherAffinityPlugin returns null. The static lambda casts the untyped object
            // back to the view model so the flag can be read without reflection.
            var property1Obs1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, "IsTotalTimeSpanValid", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel)__o).IsTotalTimeSpanValid, true);
            // The affinity lookup is keyed on the view model's own type and the property name. A
            // non-null result means some plugin has registered a higher affinity for that pair
            // than the default observation.
            var affChecker1 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel), "IsTotalTimeSpanValid", 5, checkStrongReferences: false);
            global::System.IObservable<global::System.Boolean> property1Obs;
            // Both branches assign property1Obs, so the later CombineLatest always receives a
            // non-null source. It is either the plugin-backed observable or the fallback.
            if (affChecker1 != null)
            {
                // The plugin observable receives the property's member expression, taken as .Body
                // of a typed lambda, together with the name and the same static accessor. The
                // plugin can therefore inspect the member, and the value can still be read
                // directly.
                var plugin1Obs1 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(affChecker1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel, global::System.Boolean>>)(__e => __e.IsTotalTimeSpanValid)).Body, "IsTotalTimeSpanValid", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel)__o).IsTotalTimeSpanValid, false, true);
                
                property1Obs = plugin1Obs1;
            }
            else
            {
                property1Obs = property1Obs1;
            }
            // Same selection pattern for the second flag. Its result becomes p2 in the final
            // tuple, so swapping this block with another would swap tuple slots for every
            // subscriber.
            var property2Obs1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, "IsNmmberOfOrdersPerIntervalValid", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel)__o).IsNmmberOfOrdersPerIntervalValid, true);
            var affChecker2 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel), "IsNmmberOfOrdersPerIntervalValid", 5, checkStrongReferences: false);
            global::System.IObservable<global::System.Boolean> property2Obs;
            if (affChecker2 != null)
            {
                var plugin1Obs2 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(affChecker2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel, global::System.Boolean>>)(__e => __e.IsNmmberOfOrdersPerIntervalValid)).Body, "IsNmmberOfOrdersPerIntervalValid", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel)__o).IsNmmberOfOrdersPerIntervalValid, false, true);
                
                property2Obs = plugin1Obs2;
            }
            else
            {
                property2Obs = property2Obs1;
            }
            // Third flag, same pattern. Its result fills the last slot, p3.
            var property3Obs1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, "IsMaxNumberOfActiveOrdersValid", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel)__o).IsMaxNumberOfActiveOrdersValid, true);
            var affChecker3 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel), "IsMaxNumberOfActiveOrdersValid", 5, checkStrongReferences: false);
            global::System.IObservable<global::System.Boolean> property3Obs;
            if (affChecker3 != null)
            {
                var plugin1Obs3 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(affChecker3, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel, global::System.Boolean>>)(__e => __e.IsMaxNumberOfActiveOrdersValid)).Body, "IsMaxNumberOfActiveOrdersValid", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.BusyBastardTicketViewModel)__o).IsMaxNumberOfActiveOrdersValid, false, true);
                
                property3Obs = plugin1Obs3;
            }
            else
            {
                property3Obs = property3Obs1;
            }
            // CombineLatest emits a new tuple whenever any of the three sources emits, pairing
            // that value with the latest value of the other two. Nothing is emitted until each
            // source has produced at least once. Example: with the latest values (false, true,
            // true), a change of IsTotalTimeSpanValid to true yields (true, true, true).
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest<global::System.Boolean, global::System.Boolean, global::System.Boolean, global::ReactiveUI.Binding.Reactive.PropertyValues<bool, bool, bool>>(property1Obs, property2Obs, property3Obs, static (p1, p2, p3) => new global::ReactiveUI.Binding.Reactive.PropertyValues<global::System.Boolean, global::System.Boolean, global::System.Boolean>(p1, p2, p3));
        }
        
        /// <summary>
        /// Extension entry point for an IcebergTicketViewModel. The property1 expression, its
        /// captured text and the caller file and line are accepted but not read. The result depends
        /// only on objectToMonitor, so the same property is always observed whatever lambda the
        /// caller passes.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>__Intercept_WhenAnyValue_00002FBA0FF04F72(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")]string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath]string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber]int callerLineNumber = 0)
            => __WhenAnyValue_00002FBA0FF04F72(objectToMonitor);
        /// <summary>
        /// Observes TicketData in a single call. Choose receives a member expression typed on
        /// TicketViewModelBase, an accessor through the base type, and a ready PropertyObservable
        /// that reads the property through the Iceberg type. That PropertyObservable serves as the
        /// fallback when no plugin is selected.
        /// </summary>
        static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> __WhenAnyValue_00002FBA0FF04F72(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel obj)
            => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body, "TicketData", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, "TicketData", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel)(__o)).TicketData, true));
        /// <summary>
        /// Entry point for the three-level chain TicketData, SelectedInstrument, iInstrument on an
        /// IcebergTicketViewModel. Like the other interceptors, it forwards only the monitored
        /// object.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>__Intercept_WhenAnyValue_00002FB986456A33(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel, global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>>property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")]string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath]string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber]int callerLineNumber = 0)
            => __WhenAnyValue_00002FB986456A33(objectToMonitor);
        /// <summary>
        /// Follows TicketData to SelectedInstrument to iInstrument and emits the SWInstrumentDTO at
        /// the end of the chain. Two SwitchMapSignal layers re-derive the inner observable each
        /// time an outer link emits, so a new TicketData or a new selected instrument redirects the
        /// stream to the new object's properties.
        /// </summary>
        static global::System.IObservable<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO> __WhenAnyValue_00002FB986456A33(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel obj)
        {
            // This first-link fallback passes false, where the single-flag observables above pass
            // true. The accessor reads TicketData through the Iceberg type.
            var property1Obs1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, "TicketData", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel)__o).TicketData, false);
            // The plugin lookup for the first link uses TicketViewModelBase rather than
            // IcebergTicketViewModel. The plugin choice follows the base type on which TicketData
            // is accessed, not the concrete ticket type.
            var affChecker1 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase), "TicketData", 5, checkStrongReferences: false);
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> property1Obs;
            // Chooses the first-link source in the same way as the flag properties. Only the root
            // property uses this explicit branch; the deeper links go through
            // PluginObservationSource.Choose inside the selectors.
            if (affChecker1 != null)
            {
                var plugin1Obs1 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(affChecker1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body, "TicketData", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, false, true);
                
                property1Obs = plugin1Obs1;
            }
            else
            {
                property1Obs = property1Obs1;
            }
            // DistinctUntilChanged wraps the whole chain, so consecutive equal results reach
            // subscribers once. Example: TicketData changes from null to an object whose
            // SelectedInstrument is null. Both states produce a null DTO, and only the first null
            // is passed on.
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel, global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(property1Obs, static (global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel __parent1) =>
{
    // A null TicketData cannot be followed further, so this selector returns an observable of a
    // null InstrumentViewModel instead of dereferencing it.
    if (__parent1 == null)
    {
        
        // ImmediateReturnSignal carries default(InstrumentViewModel), which is null for a
        // reference type. The outer selector then hits its own null check and emits a null DTO.
        global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel> result3 = new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(default(global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel));
        
        return result3;
    }
    
    // For a non-null TicketData, Choose decides between a plugin and the supplied
    // PropertyObservable for SelectedInstrument on that specific TicketData instance.
    var property2Obs = global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__parent1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>>)(__e => __e.SelectedInstrument)).Body, "SelectedInstrument", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__parent1, "SelectedInstrument", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, false));
    
    return property2Obs;
}), static (global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel __parent2) =>
{
    // A null SelectedInstrument stops the chain at the second level in the same way the first
    // selector handles a null TicketData.
    if (__parent2 == null)
    {
        
        // default(SWInstrumentDTO) is null, so a missing instrument surfaces to subscribers as a
        // null DTO, not as an error.
        global::System.IObservable<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO> result4 = new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>(default(global::MITEVEX.Models.DTO.Public.SWInstrumentDTO));
        
        return result4;
    }
    
    // The last link reads iInstrument from the selected InstrumentViewModel. Its emissions become
    // the values of the whole chain.
    return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>(__parent2, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel, global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>>)(__e => __e.iInstrument)).Body, "iInstrument", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel)__o).iInstrument, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>(__parent2, "iInstrument", static __o => ((global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel)__o).iInstrument, false));
}));
            
        }
        
        /// <summary>
        /// Entry point for the chain TicketData, SelectedInstrument, MDSymbol_DisplayFormatted on
        /// an IcebergTicketViewModel, returning a nullable decimal.
        /// </summary>
        internal static global::System.IObservable<global::System.Nullable<decimal>>__Intercept_WhenAnyValue_00002FBA2D6299F0(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel, global::System.Nullable<decimal>>>property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")]string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath]string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber]int callerLineNumber = 0)
            => __WhenAnyValue_00002FBA2D6299F0(objectToMonitor);
        /// <summary>
        /// Same root selection as the SWInstrumentDTO chain, but the two SwitchMapSignal layers are
        /// nested inside the first selector rather than stacked outside it. Either way, a change at
        /// any level re-targets the decimal stream.
        /// </summary>
        static global::System.IObservable<global::System.Nullable<decimal>> __WhenAnyValue_00002FBA2D6299F0(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel obj)
        {
            // The root fallback reads TicketData through the Iceberg type. The plugin alternative
            // below reads it through TicketViewModelBase.
            var property1Obs1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, "TicketData", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel)__o).TicketData, false);
            var affChecker1 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase), "TicketData", 5, checkStrongReferences: false);
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> property1Obs;
            if (affChecker1 != null)
            {
                var plugin1Obs1 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(affChecker1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body, "TicketData", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, false, true);
                
                property1Obs = plugin1Obs1;
            }
            else
            {
                property1Obs = property1Obs1;
            }
            // The outer SwitchMapSignal's selector returns a second SwitchMapSignal, so each new
            // TicketData builds a new SelectedInstrument-to-decimal pipeline. DistinctUntilChanged
            // then suppresses repeated decimals, including a repeated null.
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<global::System.Nullable<decimal>>(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>(property1Obs, static (global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel __parent1) =>
{
    // A null TicketData short-circuits straight to a decimal result, skipping the
    // SelectedInstrument level.
    if (__parent1 == null)
    {
        
        // default(decimal?) is null, not zero. A ticket without data therefore shows an absent
        // value rather than a numeric 0.
        global::System.IObservable<global::System.Nullable<decimal>> result0 = new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<decimal?>(default(global::System.Nullable<decimal>));
        
        return result0;
    }
    
    // Observes SelectedInstrument on the current TicketData. Choose may return a plugin observable
    // or the supplied fallback.
    var property2Obs = global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__parent1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>>)(__e => __e.SelectedInstrument)).Body, "SelectedInstrument", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__parent1, "SelectedInstrument", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, false));
    
    // The inner SwitchMapSignal maps each selected instrument to its MDSymbol_DisplayFormatted
    // stream. Switching instruments moves the output to the new instrument's value.
    return new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel, global::System.Nullable<decimal>>(property2Obs, static (global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel __parent2) =>
{
    // A ticket with no selected instrument produces a null decimal in the same way as a ticket
    // with no data. The two cases cannot be told apart downstream.
    if (__parent2 == null)
    {
        
        // Same null fallback as result0, emitted at the instrument level.
        global::System.IObservable<global::System.Nullable<decimal>> result1 = new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<decimal?>(default(global::System.Nullable<decimal>));
        
        return result1;
    }
    
    // The leaf observation for the decimal. Its values pass through both switch layers and then
    // the outer DistinctUntilChanged.
    return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Nullable<decimal>>(__parent2, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel, global::System.Nullable<decimal>>>)(__e => __e.MDSymbol_DisplayFormatted)).Body, "MDSymbol_DisplayFormatted", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel)__o).MDSymbol_DisplayFormatted, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<decimal>>(__parent2, "MDSymbol_DisplayFormatted", static __o => ((global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel)__o).MDSymbol_DisplayFormatted, false));
});
}));
            
        }
        /// <summary>
        /// Entry point with two expressions and two caller-argument strings. None of them is read,
        /// and only the IcebergTicketViewModel is forwarded.
        /// </summary>
        internal static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<bool, bool>>__Intercept_WhenAnyValue_00002FBA021F8FCA(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel, bool>>property1, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel, bool>>property2, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")]string property1Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")]string property2Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath]string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber]int callerLineNumber = 0)
            => __WhenAnyValue_00002FBA021F8FCA(objectToMonitor);
        /// <summary>
        /// Combines a direct flag, IsLimitPriceValid, with a flag reached through ClipHelper,
        /// TotalAmountIsPositiveInteger, into a PropertyValues&lt;bool, bool&gt;.
        /// </summary>
        static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<bool, bool>> __WhenAnyValue_00002FBA021F8FCA(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel obj)
        {
            // The direct flag is selected in the same way as the BusyBastard flags. It is not
            // wrapped in DistinctUntilChanged, so repeated emissions from it reach CombineLatest.
            var property1Obs1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, "IsLimitPriceValid", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel)__o).IsLimitPriceValid, true);
            var affChecker1 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel), "IsLimitPriceValid", 5, checkStrongReferences: false);
            global::System.IObservable<global::System.Boolean> property1Obs;
            if (affChecker1 != null)
            {
                var plugin1Obs1 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(affChecker1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel, global::System.Boolean>>)(__e => __e.IsLimitPriceValid)).Body, "IsLimitPriceValid", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel)__o).IsLimitPriceValid, false, true);
                
                property1Obs = plugin1Obs1;
            }
            else
            {
                property1Obs = property1Obs1;
            }
            // The ClipHelper fallback passes false, like the TicketData chain roots. It is the
            // first link of a chain, not a leaf value.
            var property2Obs1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue>(obj, "ClipHelper", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel)__o).ClipHelper, false);
            var affChecker2 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel), "ClipHelper", 5, checkStrongReferences: false);
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue> property2Obs;
            // Picks the ClipHelper source. Its values drive the SwitchMapSignal below.
            if (affChecker2 != null)
            {
                var plugin1Obs2 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue>(affChecker2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoNumberOfClipsConversionHelperFomattedValue>>)(__e => __e.ClipHelper)).Body, "ClipHelper", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.IcebergTicketViewModel)__o).ClipHelper, false, true);
                
                property2Obs = plugin1Obs2;
            }
            else
            {
                property2Obs = property2Obs1;
            }
            // property2Obs yields AlgoNumberOfClipsConversionHelperFomattedValue, but the selector
            // takes AlgoTicketDataConversionHelper. Passing it relies on IObservable<T> being
            // covariant, so the ClipHelper type must be a reference type assignable to that helper
            // type. Each new ClipHelper re-targets the stream to its TotalAmountIsPositiveInteger.
            var result0 = global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<bool>(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, bool>(property2Obs, static (global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper __parent1) =>
{
    // A null ClipHelper has no property to observe, so the selector substitutes a constant result.
    if (__parent1 == null)
    {
        
        // default(bool) is false. Example: with IsLimitPriceValid true and ClipHelper null, the
        // combined tuple is (true, false).
        global::System.IObservable<bool> result1 = new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<bool>(default(global::System.Boolean));
        
        return result1;
    }
    
    // For a non-null helper, Choose observes TotalAmountIsPositiveInteger on that instance. It
    // reads the property through the base helper type.
    return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(__parent1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, global::System.Boolean>>)(__e => __e.TotalAmountIsPositiveInteger)).Body, "TotalAmountIsPositiveInteger", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).TotalAmountIsPositiveInteger, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(__parent1, "TotalAmountIsPositiveInteger", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).TotalAmountIsPositiveInteger, false));
}));
            
            // Pairs the raw limit-price flag with the de-duplicated helper flag. A tuple is
            // emitted only after both have produced once, and again whenever either of them emits.
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest<global::System.Boolean, global::System.Boolean, global::ReactiveUI.Binding.Reactive.PropertyValues<bool, bool>>(property1Obs, result0, static (p1, p2) => new global::ReactiveUI.Binding.Reactive.PropertyValues<global::System.Boolean, global::System.Boolean>(p1, p2));
        }
        
        /// <summary>
        /// Entry point for observing TicketData on a LimitChaseTicketViewModel. It forwards only
        /// the monitored object.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>__Intercept_WhenAnyValue_7FFFDA0960D02432(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")]string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath]string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber]int callerLineNumber = 0)
            => __WhenAnyValue_7FFFDA0960D02432(objectToMonitor);
        /// <summary>
        /// Matches the Iceberg TicketData observer, except that the fallback accessor casts to
        /// LimitChaseTicketViewModel. The plugin path still goes through TicketViewModelBase.
        /// </summary>
        static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> __WhenAnyValue_7FFFDA0960D02432(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel obj)
            => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body, "TicketData", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, "TicketData", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel)(__o)).TicketData, true));
        /// <summary>
        /// Entry point for an SWInstrumentDTO observation on a LimitChaseTicketViewModel. The
        /// expression and caller information are ignored, and the result comes entirely from the
        /// builder called with objectToMonitor.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>__Intercept_WhenAnyValue_7FFFDA08D7253EF3(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>>property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")]string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath]string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber]int callerLineNumber = 0)
            => __WhenAnyValue_7FFFDA08D7253EF3(objectToMonitor);
    }
}
#pragma warning restore
