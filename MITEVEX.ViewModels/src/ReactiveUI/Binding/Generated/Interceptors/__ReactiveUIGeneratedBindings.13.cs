#pragma warning disable CS1591
namespace ReactiveUI.Binding.Generated.Interceptors;
internal static partial class __ReactiveUIGeneratedBindings
{
    /// <summary>
    /// Watches ValueInQuoteCurrency, whose type is a nullable decimal, so items of the returned
    /// stream are typed decimal? and can be null as well as a number; a subscriber that needs a
    /// plain decimal must handle the null item itself.
    /// </summary>
    internal static global::System.IObservable<global::System.Nullable<global::System.Decimal>> AdaptiveChasenull12(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AdaptiveChase.AdaptiveChaseExplanationDistanceHelper __parent1)
    {
        // The pattern "is object" is true for any non-null reference and binds it to a local typed
        // object. A null argument goes to the else branch instead, so passing null returns
        // ImmutableEmptySignal<decimal?>.Instance and the ValueInQuoteCurrency getter is never run
        // on a missing object.
        if (__parent1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AdaptiveChase.AdaptiveChaseExplanationDistanceHelper, global::System.Nullable<global::System.Decimal>>>)(__e=>__e.ValueInQuoteCurrency)).Body, "ValueInQuoteCurrency", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AdaptiveChase.AdaptiveChaseExplanationDistanceHelper)__o).ValueInQuoteCurrency, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(__parent1, "ValueInQuoteCurrency", static __o=>((global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AdaptiveChase.AdaptiveChaseExplanationDistanceHelper)__o).ValueInQuoteCurrency, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Nullable<global::System.Decimal>>.Instance;
    }

    /// <summary>
    /// Watches DeviceComponents, whose type comes from the web service models rather than a
    /// primitive. The stream item type is that model type, matching the Func return type in the
    /// expression cast and the PropertyObservable type argument; all three must name the same type
    /// or the method will not build.
    /// </summary>
    internal static global::System.IObservable<global::MITEVEX.WebService.Models.DeviceComponents> LoginDataViewModelnull13(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel __propObs0_p1)
    {
        // The lambda is cast to Expression<Func<...>> so it is kept as an expression tree rather
        // than a delegate, and .Body keeps only the member access on the parameter. The name
        // "DeviceComponents" also appears as two string literals that nothing ties to the
        // property, so a rename must update the lambdas and both strings together.
        if (__propObs0_p1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, global::MITEVEX.WebService.Models.DeviceComponents>>)(__e=>__e.DeviceComponents)).Body, "DeviceComponents", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).DeviceComponents, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.WebService.Models.DeviceComponents>(__propObs0_p1, "DeviceComponents", static __o=>((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).DeviceComponents, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::MITEVEX.WebService.Models.DeviceComponents>.Instance;
    }

    /// <summary>
    /// Watches the boolean AppMeetsMinimumVersion. The getter lambdas take object and cast it to
    /// LoginDataViewModel; here they are only paired with the same LoginDataViewModel argument that
    /// the method received, so the cast matches the object they are given.
    /// </summary>
    internal static global::System.IObservable<global::System.Boolean> LoginDataViewModelnull14(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel __propObs1_p1)
    {
        // The static modifier on each getter lambda forbids capturing locals or the argument, so
        // the getter reads only from the object passed to it. The options gateOnEqualityComparer:
        // false and level: 5 are the same literals in all sixteen methods, so a change to either
        // has to be repeated in each.
        if (__propObs1_p1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, global::System.Boolean>>)(__e=>__e.AppMeetsMinimumVersion)).Body, "AppMeetsMinimumVersion", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).AppMeetsMinimumVersion, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(__propObs1_p1, "AppMeetsMinimumVersion", static __o=>((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).AppMeetsMinimumVersion, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Boolean>.Instance;
    }

    /// <summary>
    /// Watches the boolean IsPCTimeInSync with the same null handling and argument order as the
    /// other LoginDataViewModel methods; only the property in the expression, the two strings and
    /// the getters differ.
    /// </summary>
    internal static global::System.IObservable<global::System.Boolean> LoginDataViewModelnull15(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel __propObs2_p1)
    {
        // PropertyObservable is built with the target, the name "IsPCTimeInSync", a getter and
        // suppressInitialChange: false, in that order, and is then passed to Choose as its last
        // argument. It is constructed even when Choose returns a different source.
        if (__propObs2_p1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, global::System.Boolean>>)(__e=>__e.IsPCTimeInSync)).Body, "IsPCTimeInSync", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).IsPCTimeInSync, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(__propObs2_p1, "IsPCTimeInSync", static __o=>((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).IsPCTimeInSync, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Boolean>.Instance;
    }

    /// <summary>
    /// Watches the boolean IsUpdateAvailable on LoginDataViewModel. A null view model yields the
    /// shared empty signal typed as bool, the same Instance returned by every other bool method
    /// here that gets null.
    /// </summary>
    internal static global::System.IObservable<global::System.Boolean> LoginDataViewModelnull16(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel __propObs3_p1)
    {
        // Both getters for IsUpdateAvailable are separate static lambdas with identical bodies:
        // one goes to Choose directly, the other into the PropertyObservable, so each keeps its
        // own reader of the property.
        if (__propObs3_p1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, global::System.Boolean>>)(__e=>__e.IsUpdateAvailable)).Body, "IsUpdateAvailable", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).IsUpdateAvailable, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(__propObs3_p1, "IsUpdateAvailable", static __o=>((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).IsUpdateAvailable, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Boolean>.Instance;
    }

    /// <summary>
    /// Watches the boolean IsOnline on LoginDataViewModel, following the same steps as the other
    /// methods: a null check first, then Choose with the expression body, name, options, getter and
    /// a new PropertyObservable.
    /// </summary>
    internal static global::System.IObservable<global::System.Boolean> LoginDataViewModelnull17(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel __propObs4_p1)
    {
        // The expression tree and PropertyObservable are built fresh on each call with a non-null
        // target, so calling this twice for one view model gives Choose two separate sets of
        // arguments.
        if (__propObs4_p1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, global::System.Boolean>>)(__e=>__e.IsOnline)).Body, "IsOnline", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).IsOnline, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(__propObs4_p1, "IsOnline", static __o=>((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).IsOnline, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Boolean>.Instance;
    }

    /// <summary>
    /// Watches the boolean IsArchitectureMismatch on LoginDataViewModel. Like the other
    /// LoginDataViewModel methods, it differs from its neighbors only in the property it names and
    /// in the parameter name.
    /// </summary>
    internal static global::System.IObservable<global::System.Boolean> LoginDataViewModelnull18(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel __propObs5_p1)
    {
        // The string literal "IsArchitectureMismatch" is passed to both Choose and the
        // PropertyObservable constructor; these two strings must equal the property name read in
        // the expression and getters.
        if (__propObs5_p1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, global::System.Boolean>>)(__e=>__e.IsArchitectureMismatch)).Body, "IsArchitectureMismatch", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).IsArchitectureMismatch, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(__propObs5_p1, "IsArchitectureMismatch", static __o=>((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).IsArchitectureMismatch, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Boolean>.Instance;
    }

    /// <summary>
    /// Watches the boolean IsActiveInterest on InstrumentViewModel. The parameter type fixes the
    /// target type for the expression cast and both getters, so it cannot be given a different view
    /// model type without changing all three.
    /// </summary>
    internal static global::System.IObservable<global::System.Boolean> InstrumentViewModelnull19(global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel __parent1)
    {
        // For example, calling with a null InstrumentViewModel returns
        // ImmutableEmptySignal<bool>.Instance at once, while a non-null one gives whatever
        // observable Choose returns for IsActiveInterest.
        if (__parent1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel, global::System.Boolean>>)(__e=>__e.IsActiveInterest)).Body, "IsActiveInterest", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel)__o).IsActiveInterest, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(__parent1, "IsActiveInterest", static __o=>((global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel)__o).IsActiveInterest, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Boolean>.Instance;
    }

    /// <summary>
    /// Watches the nullable decimal QuantityDefault on TicketDataViewModel; stream items are typed
    /// decimal? and can be null.
    /// </summary>
    internal static global::System.IObservable<global::System.Nullable<global::System.Decimal>> TicketDataViewModelnull20(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel __parent1)
    {
        // QuantityDefault is read in the expression body, named twice as a string, and read again
        // by the two static getters, all against the TicketDataViewModel argument.
        if (__parent1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<global::System.Decimal>>>)(__e=>__e.QuantityDefault)).Body, "QuantityDefault", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).QuantityDefault, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(__parent1, "QuantityDefault", static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).QuantityDefault, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Nullable<global::System.Decimal>>.Instance;
    }

    /// <summary>
    /// Takes a TicketDataViewModel and watches QuantityDefault, passing the same property, name and
    /// options to Choose and PropertyObservable as the method above it.
    /// </summary>
    internal static global::System.IObservable<global::System.Nullable<global::System.Decimal>> TicketDataViewModelnull21(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel __parent1)
    {
        // A null TicketDataViewModel takes the else branch and returns the shared empty nullable
        // decimal signal without reading QuantityDefault.
        if (__parent1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<global::System.Decimal>>>)(__e=>__e.QuantityDefault)).Body, "QuantityDefault", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).QuantityDefault, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(__parent1, "QuantityDefault", static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).QuantityDefault, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Nullable<global::System.Decimal>>.Instance;
    }

    /// <summary>
    /// Watches the nullable decimal MaxOrderQuantity on TicketViewModelBase. The parameter type is
    /// TicketViewModelBase, so any instance whose type derives from it passes the casts in the
    /// getters.
    /// </summary>
    internal static global::System.IObservable<global::System.Nullable<global::System.Decimal>> TicketViewModelBasenull22(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase __parent1)
    {
        // The getter's cast to TicketViewModelBase succeeds for the argument because the argument
        // is already typed as TicketViewModelBase; the cast exists only because the getter's
        // parameter is object.
        if (__parent1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::System.Nullable<global::System.Decimal>>>)(__e=>__e.MaxOrderQuantity)).Body, "MaxOrderQuantity", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).MaxOrderQuantity, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(__parent1, "MaxOrderQuantity", static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).MaxOrderQuantity, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Nullable<global::System.Decimal>>.Instance;
    }

    /// <summary>
    /// Watches the nullable decimal MaxOrderValue on TicketViewModelBase, with items typed decimal?
    /// that may be null.
    /// </summary>
    internal static global::System.IObservable<global::System.Nullable<global::System.Decimal>> TicketViewModelBasenull23(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase __parent1)
    {
        // Apart from the property name, the arguments match those in the MaxOrderQuantity method:
        // the same option literals, the same argument order and a PropertyObservable of decimal?.
        if (__parent1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::System.Nullable<global::System.Decimal>>>)(__e=>__e.MaxOrderValue)).Body, "MaxOrderValue", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).MaxOrderValue, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(__parent1, "MaxOrderValue", static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).MaxOrderValue, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Nullable<global::System.Decimal>>.Instance;
    }

    /// <summary>
    /// Watches the nullable decimal MinOrderQuantity on TicketViewModelBase; a null target returns
    /// the shared empty decimal? signal rather than throwing.
    /// </summary>
    internal static global::System.IObservable<global::System.Nullable<global::System.Decimal>> TicketViewModelBasenull24(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase __parent1)
    {
        // The expression body, the two "MinOrderQuantity" strings and both getters must all name
        // MinOrderQuantity; if one is changed alone, they no longer refer to the same property.
        if (__parent1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::System.Nullable<global::System.Decimal>>>)(__e=>__e.MinOrderQuantity)).Body, "MinOrderQuantity", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).MinOrderQuantity, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(__parent1, "MinOrderQuantity", static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).MinOrderQuantity, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Nullable<global::System.Decimal>>.Instance;
    }

    /// <summary>
    /// Watches the nullable decimal MinOrderValue on TicketViewModelBase, following the same null
    /// check and Choose call as the other TicketViewModelBase methods.
    /// </summary>
    internal static global::System.IObservable<global::System.Nullable<global::System.Decimal>> TicketViewModelBasenull25(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase __parent1)
    {
        // The PropertyObservable for MinOrderValue is built with suppressInitialChange: false and
        // given to Choose as the fallback source argument alongside the expression body.
        if (__parent1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::System.Nullable<global::System.Decimal>>>)(__e=>__e.MinOrderValue)).Body, "MinOrderValue", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).MinOrderValue, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(__parent1, "MinOrderValue", static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).MinOrderValue, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Nullable<global::System.Decimal>>.Instance;
    }

    /// <summary>
    /// Watches the boolean IsReduceOnlySupported on TicketViewModelBase, returning an
    /// IObservable&lt;bool&gt; for a non-null ticket and the shared empty bool signal for null.
    /// </summary>
    internal static global::System.IObservable<global::System.Boolean> TicketViewModelBasenull26(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase __parent1)
    {
        // Only the expression's member, the two strings and the getters name
        // IsReduceOnlySupported; the option literals and control flow are the same as in the other
        // fifteen methods.
        if (__parent1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::System.Boolean>>)(__e=>__e.IsReduceOnlySupported)).Body, "IsReduceOnlySupported", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).IsReduceOnlySupported, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(__parent1, "IsReduceOnlySupported", static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).IsReduceOnlySupported, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Boolean>.Instance;
    }

    /// <summary>
    /// Watches the boolean IsPostOnlySupported on TicketViewModelBase, the last of the sixteen
    /// observers, built the same way as IsReduceOnlySupported above it.
    /// </summary>
    internal static global::System.IObservable<global::System.Boolean> TicketViewModelBasenull27(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase __parent1)
    {
        // The bool type argument appears in the Func type of the expression cast, in
        // PropertyObservable<bool> and in ImmutableEmptySignal<bool>, and it must match the type
        // of IsPostOnlySupported in all three places.
        if (__parent1 is global::System.Object __plg1)
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(__plg1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::System.Boolean>>)(__e=>__e.IsPostOnlySupported)).Body, "IsPostOnlySupported", gateOnEqualityComparer: false, level: 5, static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).IsPostOnlySupported, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(__parent1, "IsPostOnlySupported", static __o=>((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).IsPostOnlySupported, suppressInitialChange: false));
        else
            return global::ReactiveUI.Primitives.Advanced.ImmutableEmptySignal<global::System.Boolean>.Instance;
    }
}
