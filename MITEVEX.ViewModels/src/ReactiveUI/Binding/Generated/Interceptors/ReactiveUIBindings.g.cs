#nullable enable
#pragma warning disable RXUIPERF001 // Intentional duplicate expressions used by the source generator for different object contexts
#pragma warning disable RXUI0001-RXUI0004 // Obsolete WhenAnyValue overloads are intercepted at compile time
using System.Linq.Expressions;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using MITEVEX.ViewModels.ViewModels.PremiumButton;

namespace ReactiveUI.Binding.Generated.Interceptors;

/// <summary>
/// Contains compile-time intercepted ReactiveUI binding methods.
/// </summary>
internal static partial class __ReactiveUIGeneratedBindings
{
    /// <summary>
    /// Intercepts <see cref="ReactiveUI.IReactiveObjectExtensions.__WhenAnyValue__L209_C15_B00000000"/> method calls and replaces them with the pre-compiled version.
    /// </summary>
    /// <param name="objectToMonitor">The object to monitor.</param>
    /// <param name="property1">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property2">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property3">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property4">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property1Expression">Name of the property1.</param>
    /// <param name="property2Expression">Name of the property2.</param>
    /// <param name="property3Expression">Name of the property3.</param>
    /// <param name="property4Expression">Name of the property4.</param>
    /// <param name="callerFilePath">Path of the file of the observer.</param>
    /// <param name="callerLineNumber">Line number of the observer.</param>
    /// <returns>An observable sequence of notifications of property changes.</returns>
    internal static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<global::System.Nullable<decimal>, global::System.Nullable<decimal>, global::System.Nullable<decimal>, global::System.Nullable<decimal>>> __Intercept_WhenAnyValue_7FFFC84F5EF7885D( this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel objectToMonitor, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>> property1, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>> property2, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>> property3, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>> property4, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")] string property2Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property3")] string property3Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property4")] string property4Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_7FFFC84F5EF7885D(objectToMonitor);
    }

    private static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<global::System.Nullable<decimal>, global::System.Nullable<decimal>, global::System.Nullable<decimal>, global::System.Nullable<decimal>>> __WhenAnyValue_7FFFC84F5EF7885D(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel obj)
    {
        var prop_1 =
new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<decimal>>
(
    Component: (global::System.ComponentModel.INotifyPropertyChanged)obj,
    PropertyName: "MaxOrderQuantity",
    ValueAccessor: static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).MaxOrderQuantity,
    BeforeChange: true
);
        var prop_1_plugin =
global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(TicketDataViewModel), nameof(TicketDataViewModel.MaxOrderQuantity), domainMinimumAffinity: 5, includeDefaultDomain: false);
        global::System.IObservable<global::System.Nullable<decimal>> prop_1_observable =
prop_1_plugin is null ? prop_1 : new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::System.Nullable<decimal>>(prop_1_plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>>)(__e => __e.MaxOrderQuantity)).Body, "MaxOrderQuantity", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).MaxOrderQuantity, false, true);
        var prop_2 =
new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<decimal>>
(
    Component: (global::System.ComponentModel.INotifyPropertyChanged)obj,
    PropertyName: "MaxOrderValue",
    ValueAccessor: static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).MaxOrderValue,
    BeforeChange: true
);
        var prop_2_plugin =
global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(TicketDataViewModel), nameof(TicketDataViewModel.MaxOrderValue), domainMinimumAffinity: 5, includeDefaultDomain: false);
        global::System.IObservable<global::System.Nullable<decimal>> prop_2_observable =
prop_2_plugin is null ? prop_2 : new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::System.Nullable<decimal>>(prop_2_plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>>)(__e => __e.MaxOrderValue)).Body, "MaxOrderValue", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).MaxOrderValue, false, true);
        var prop_3 =
new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<decimal>>
(
    Component: (global::System.ComponentModel.INotifyPropertyChanged)obj,
    PropertyName: "MinOrderValue",
    ValueAccessor: static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).MinOrderValue,
    BeforeChange: true
);
        var prop_3_plugin =
global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(TicketDataViewModel), nameof(TicketDataViewModel.MinOrderValue), domainMinimumAffinity: 5, includeDefaultDomain: false);
        global::System.IObservable<global::System.Nullable<decimal>> prop_3_observable =
prop_3_plugin is null ? prop_3 : new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::System.Nullable<decimal>>(prop_3_plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>>)(__e => __e.MinOrderValue)).Body, "MinOrderValue", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).MinOrderValue, false, true);
        var prop_4 =
new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<decimal>>
(
    Component: (global::System.ComponentModel.INotifyPropertyChanged)obj,
    PropertyName: "MinOrderQuantity",
    ValueAccessor: static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).MinOrderQuantity,
    BeforeChange: true
);
        var prop_4_plugin =
global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(TicketDataViewModel), nameof(TicketDataViewModel.MinOrderQuantity), domainMinimumAffinity: 5, includeDefaultDomain: false);
        global::System.IObservable<global::System.Nullable<decimal>> prop_4_observable =
prop_4_plugin is null ? prop_4 : new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::System.Nullable<decimal>>(prop_4_plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::System.Nullable<decimal>>>)(__e => __e.MinOrderQuantity)).Body, "MinOrderQuantity", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).MinOrderQuantity, false, true);
        return
global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest(prop_1_observable, prop_2_observable, prop_3_observable, prop_4_observable, static (p1, p2, p3, p4) => new ReactiveUI.Binding.Reactive.PropertyValues<global::System.Nullable<decimal>, global::System.Nullable<decimal>, global::System.Nullable<decimal>, global::System.Nullable<decimal>>(p1, p2, p3, p4));
    }

    /// <summary>
    /// Intercepts <see cref="ReactiveUI.IReactiveObjectExtensions.__WhenAnyValue__L257_C15_B00000000"/> method calls and replaces them with the pre-compiled version.
    /// </summary>
    /// <param name="objectToMonitor">The object to monitor.</param>
    /// <param name="property1">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property1Expression">Name of the property1.</param>
    /// <param name="callerFilePath">Path of the file of the observer.</param>
    /// <param name="callerLineNumber">Line number of the observer.</param>
    /// <returns>An observable sequence of notifications of property changes.</returns>
    internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFC85019DBB2A4( this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel objectToMonitor, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_7FFFC85019DBB2A4(objectToMonitor);
    }

    /// <summary>
    /// Intercepts <see cref="ReactiveUI.IReactiveObjectExtensions.__WhenAnyValue__L268_C15_B00000000"/> method calls and replaces them with the pre-compiled version.
    /// </summary>
    /// <param name="objectToMonitor">The object to monitor.</param>
    /// <param name="property1">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property1Expression">Name of the property1.</param>
    /// <param name="callerFilePath">Path of the file of the observer.</param>
    /// <param name="callerLineNumber">Line number of the observer.</param>
    /// <returns>An observable sequence of notifications of property changes.</returns>
    internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFC84FB8362CA6( this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel objectToMonitor, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_7FFFC84FB8362CA6(objectToMonitor);
    }

    private static global::System.IObservable<bool> __WhenAnyValue_7FFFC85019DBB2A4(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel obj)
        => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, bool>>)(__e => __e.IsReduceOnlySupported)).Body, nameof(TicketDataViewModel.IsReduceOnlySupported), false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).IsReduceOnlySupported, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, nameof(TicketDataViewModel.IsReduceOnlySupported), static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).IsReduceOnlySupported, true));

    private static global::System.IObservable<bool> __WhenAnyValue_7FFFC84FB8362CA6(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel obj)
        => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, bool>>)(__e => __e.IsPostOnlySupported)).Body, nameof(TicketDataViewModel.IsPostOnlySupported), false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).IsPostOnlySupported, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, nameof(TicketDataViewModel.IsPostOnlySupported), static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).IsPostOnlySupported, true));

    /// <summary>
    /// Intercepts <see cref="ReactiveUI.IReactiveObjectExtensions.__WhenAnyValue__L282_C15_B00000000"/> method calls and replaces them with the pre-compiled version.
    /// </summary>
    /// <param name="objectToMonitor">The object to monitor.</param>
    /// <param name="property1">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property1Expression">Name of the property1.</param>
    /// <param name="callerFilePath">Path of the file of the observer.</param>
    /// <param name="callerLineNumber">Line number of the observer.</param>
    /// <returns>An observable sequence of notifications of property changes.</returns>
    internal static global::System.IObservable<global::MITEVEX.Models.DTO.Public.SWTradeDTO> __Intercept_WhenAnyValue_7FFFC84FF694DBF2( this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel objectToMonitor, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.Models.DTO.Public.SWTradeDTO>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_7FFFC84FF694DBF2(objectToMonitor);
    }

    private static global::System.IObservable<global::MITEVEX.Models.DTO.Public.SWTradeDTO> __WhenAnyValue_7FFFC84FF694DBF2(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel obj)
        => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.Models.DTO.Public.SWTradeDTO>>)(__e => __e.LastTrade)).Body, nameof(TicketDataViewModel.LastTrade), false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).LastTrade, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.Models.DTO.Public.SWTradeDTO>((global::System.ComponentModel.INotifyPropertyChanged)obj, nameof(TicketDataViewModel.LastTrade), static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).LastTrade, true));

    /// <summary>
    /// Intercepts <see cref="ReactiveUI.IReactiveObjectExtensions.__WhenAnyValue__L236_C15_B00000000"/> method calls and replaces them with the pre-compiled version.
    /// </summary>
    /// <param name="objectToMonitor">The object to monitor.</param>
    /// <param name="property1">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property2">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property3">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property1Expression">Name of the property1.</param>
    /// <param name="property2Expression">Name of the property2.</param>
    /// <param name="property3Expression">Name of the property3.</param>
    /// <param name="callerFilePath">Path of the file of the observer.</param>
    /// <param name="callerLineNumber">Line number of the observer.</param>
    /// <returns>An observable sequence of notifications of property changes.</returns>
    internal static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<bool, bool, bool>> __Intercept_WhenAnyValue_7FFFDECFA32E1A0B( this global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel objectToMonitor, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel, bool>> property1, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel, bool>> property2, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel, bool>> property3, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")] string property2Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property3")] string property3Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_7FFFDECFA32E1A0B(objectToMonitor);
    }

    private static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<bool, bool, bool>> __WhenAnyValue_7FFFDECFA32E1A0B(global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel obj)
    {
        var prop_1 =
new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>
(
    Component: (global::System.ComponentModel.INotifyPropertyChanged)obj,
    PropertyName: "IsGuest",
    ValueAccessor: static __o => ((global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel)__o).IsGuest,
    BeforeChange: true
);
        var prop_1_plugin =
global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(PremiumButtonViewModel), nameof(PremiumButtonViewModel.IsGuest), domainMinimumAffinity: 5, includeDefaultDomain: false);
        global::System.IObservable<bool> prop_1_observable =
prop_1_plugin is null ? prop_1 : new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(prop_1_plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel, bool>>)(__e => __e.IsGuest)).Body, "IsGuest", static __o => ((global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel)__o).IsGuest, false, true);
        var prop_2 =
new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>
(
    Component: (global::System.ComponentModel.INotifyPropertyChanged)obj,
    PropertyName: "HasTrialVolume",
    ValueAccessor: static __o => ((global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel)__o).HasTrialVolume,
    BeforeChange: true
);
        var prop_2_plugin =
global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(PremiumButtonViewModel), nameof(PremiumButtonViewModel.HasTrialVolume), domainMinimumAffinity: 5, includeDefaultDomain: false);
        global::System.IObservable<bool> prop_2_observable =
prop_2_plugin is null ? prop_2 : new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(prop_2_plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel, bool>>)(__e => __e.HasTrialVolume)).Body, "HasTrialVolume", static __o => ((global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel)__o).HasTrialVolume, false, true);
        var prop_3 =
new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>
(
    Component: (global::System.ComponentModel.INotifyPropertyChanged)obj,
    PropertyName: "TrialVolumeExpired",
    ValueAccessor: static __o => ((global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel)__o).TrialVolumeExpired,
    BeforeChange: true
);
        var prop_3_plugin =
global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(PremiumButtonViewModel), nameof(PremiumButtonViewModel.TrialVolumeExpired), domainMinimumAffinity: 5, includeDefaultDomain: false);
        global::System.IObservable<bool> prop_3_observable =
prop_3_plugin is null ? prop_3 : new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(prop_3_plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel, bool>>)(__e => __e.TrialVolumeExpired)).Body, "TrialVolumeExpired", static __o => ((global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel)__o).TrialVolumeExpired, false, true);
        return
global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest(prop_1_observable, prop_2_observable, prop_3_observable, static (p1, p2, p3) => new ReactiveUI.Binding.Reactive.PropertyValues<bool, bool, bool>(p1, p2, p3));
    }

    /// <summary>
    /// Intercepts <see cref="ReactiveUI.IReactiveObjectExtensions.__WhenAnyValue__L294_C15_B00000000"/> method calls and replaces them with the pre-compiled version.
    /// </summary>
    /// <param name="objectToMonitor">The object to monitor.</param>
    /// <param name="property1">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property1Expression">Name of the property1.</param>
    /// <param name="callerFilePath">Path of the file of the observer.</param>
    /// <param name="callerLineNumber">Line number of the observer.</param>
    /// <returns>An observable sequence of notifications of property changes.</returns>
    internal static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase> __Intercept_WhenAnyValue_0000177816F2ED06( this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel objectToMonitor, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_0000177816F2ED06(objectToMonitor);
    }

    private static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase> __WhenAnyValue_0000177816F2ED06(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel obj)
        => global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase>>)(__e => __e.SelectedTradeTicket)).Body, nameof(TicketsViewModel.SelectedTradeTicket), false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel)__o).SelectedTradeTicket, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase>((global::System.ComponentModel.INotifyPropertyChanged)obj, nameof(TicketsViewModel.SelectedTradeTicket), static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel)__o).SelectedTradeTicket, true));

    /// <summary>
    /// Intercepts <see cref="ReactiveUI.IReactiveObjectExtensions.__WhenAnyValue__L324_C15_B00000000"/> method calls and replaces them with the pre-compiled version.
    /// </summary>
    /// <param name="objectToMonitor">The object to monitor.</param>
    /// <param name="property1">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property1Expression">Name of the property1.</param>
    /// <param name="callerFilePath">Path of the file of the observer.</param>
    /// <param name="callerLineNumber">Line number of the observer.</param>
    /// <returns>An observable sequence of notifications of property changes.</returns>
    internal static global::System.IObservable<decimal?> __Intercept_WhenAnyValue_0000177898A4ADD7( this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel objectToMonitor, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::System.Nullable<decimal>>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_0000177898A4ADD7(objectToMonitor);
    }

    /// <summary>
    /// Intercepts <see cref="ReactiveUI.IReactiveObjectExtensions.__WhenAnyValue__L335_C15_B00000000"/> method calls and replaces them with the pre-compiled version.
    /// </summary>
    /// <param name="objectToMonitor">The object to monitor.</param>
    /// <param name="property1">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property1Expression">Name of the property1.</param>
    /// <param name="callerFilePath">Path of the file of the observer.</param>
    /// <param name="callerLineNumber">Line number of the observer.</param>
    /// <returns>An observable sequence of notifications of property changes.</returns>
    internal static global::System.IObservable<decimal?> __Intercept_WhenAnyValue_000017789C85B555( this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel objectToMonitor, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::System.Nullable<decimal>>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_000017789C85B555(objectToMonitor);
    }

    /// <summary>
    /// Intercepts <see cref="ReactiveUI.IReactiveObjectExtensions.__WhenAnyValue__L346_C15_B00000000"/> method calls and replaces them with the pre-compiled version.
    /// </summary>
    /// <param name="objectToMonitor">The object to monitor.</param>
    /// <param name="property1">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property1Expression">Name of the property1.</param>
    /// <param name="callerFilePath">Path of the file of the observer.</param>
    /// <param name="callerLineNumber">Line number of the observer.</param>
    /// <returns>An observable sequence of notifications of property changes.</returns>
    internal static global::System.IObservable<decimal?> __Intercept_WhenAnyValue_00001778345054E9( this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel objectToMonitor, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::System.Nullable<decimal>>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_00001778345054E9(objectToMonitor);
    }

    /// <summary>
    /// Intercepts <see cref="ReactiveUI.IReactiveObjectExtensions.__WhenAnyValue__L367_C15_B00000000"/> method calls and replaces them with the pre-compiled version.
    /// </summary>
    /// <param name="objectToMonitor">The object to monitor.</param>
    /// <param name="property1">Monitor this Linq Expression (<see cref="global::System.Linq.Expressions.Expression"/>) to be able to get notified when a property change occurs.</param>
    /// <param name="property1Expression">Name of the property1.</param>
    /// <param name="callerFilePath">Path of the file of the observer.</param>
    /// <param name="callerLineNumber">Line number of the observer.</param>
    /// <returns>An observable sequence of notifications of property changes.</returns>
    internal static global::System.IObservable<decimal?> __Intercept_WhenAnyValue_0000177826A2FE73( this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel objectToMonitor, Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::System.Nullable<decimal>>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        return __WhenAnyValue_0000177826A2FE73(objectToMonitor);
    }
}
