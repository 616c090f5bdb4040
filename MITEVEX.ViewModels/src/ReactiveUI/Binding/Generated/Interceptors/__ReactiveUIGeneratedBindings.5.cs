/*
 * Builds observable streams that watch properties of two trade-ticket view models and report their
 * values as they change. Each private __WhenAnyValue_ helper handles every watched top-level
 * property the same way. It asks ObservationAffinityChecker for a higher-affinity observation
 * plugin, or else falls back to a PropertyObservable that listens to INotifyPropertyChanged.
 * Nested members are chained with SwitchMapSignal: every new parent value picks a new inner
 * stream, and a null parent yields a default value. The LimitChaseTicketViewModel helper merges
 * six bool streams into one PropertyValues tuple, and the LimitOrderTicketViewModel helpers follow
 * TicketData, or TicketData to SelectedInstrument to Instrument. The internal
 * __Intercept_WhenAnyValue_ extensions take WhenAnyValue-shaped arguments, read none of them but
 * the target, and forward to the helper with the same suffix.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using ReactiveUI.Internal;
using ReactiveUI.Binding;
using ReactiveUI.Binding.Observables;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Advanced;
using ReactiveUI.Primitives.Advanced.EventArgsEquality;
using ReactiveUI.Primitives.Anchors;
using ReactiveUI.Primitives.Core;
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.Primitives.Lifetime;
using ReactiveUI.Primitives.Observables;
using ReactiveUI.Primitives.Threading;
using ReactiveUI.Primitives.Serialization;
using ReactiveUI.Primitives.Logging;
using ReactiveUI.Primitives.Testing;

using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.CallBoard;
using MITEVEX.ViewModels.ViewModels.Tasks;
using MITEVEX.Models.AdminModels;
using MITEVEX.ViewModels.ViewModels.Sales.Helpers;
using MITEVEX.Models.Widget;
using MITEVEX.Models.Widget.Math;
using MITEVEX.ViewModels.ViewModels.Swaps;
using MITEVEX.Models.Entities.Public;
using MITEVEX.ViewModels.ViewModels.OrderBook;
using MITEVEX.ViewModels.ViewModels.Emsx;
using MITEVEX.TradingView.Contracts.Models.Enums;
using MITEVEX.ViewModels.ViewModels.DMA.Orders;
using MITEVEX.Models.NotificationModels;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Confirmation;
using MITEVEX.ViewModels.ViewModels.Calculator;
using MITEVEX.ViewModels.ViewModels.Maintenance;
using MITEVEX.ViewModels.ViewModels.MarketSizing;
using MITEVEX.ViewModels.ViewModels.Sales;
using MITEVEX.ViewModels.ViewModels.Sales.TradeAnalytics;
using MITEVEX.Models.DTO;
using MITEVEX.ViewModels.ViewModels.ClosePositions;
using MITEVEX.Models.DTO.Public;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.Models.DTO.Adapters;
using MITEVEX.ViewModels.ViewModels.Stats;
using MITEVEX.ViewModels.ViewModels.Securitybank;
using MITEVEX.ViewModels.Settings;
using MITEVEX.ViewModels.ViewModels.Clients;
using MITEVEX.ViewModels.ViewModels.Emsx.Filters;
using MITEVEX.ViewModels.ViewModels.Monitoring;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using MITEVEX.ViewModels.ViewModels.CallBoard.Figures;
using MITEVEX.ViewModels.ViewModels.Tickets;
using MITEVEX.ViewModels.ViewModels.Routes;
using Google.Authenticator;
using TreeDataGrid.Core.Nodes;
using MITEVEX.ViewModels.ViewModels.DMA.Orders.Algo_LimitChase;
using Velopack;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Avalonia;
using NuGet.Versioning;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.ViewModels.LightweightModels;
using System;
using Microsoft.Extensions.DependencyInjection;

using MITEVEX.Core.Models;

using MITEVEX.Core.Helpers;

using MITEVEX.ViewModels.ViewModels.MarketSizing.Models;

using MITEVEX.Models.Widget.Utilities;

using MITEVEX.Models.Widget.Orders;

using MITEVEX.Core.Models.Trading;

using System.Collections.Concurrent;

using MITEVEX.Core.ViewModels.Prices;

using MITEVEX.Core.ViewModels;
namespace ReactiveUI.Binding.Generated.Interceptors;

internal static partial class __ReactiveUIGeneratedBindings
{
  /// <summary>
  /// Watches six flags of a LimitChaseTicketViewModel. IsChaseDistanceValid and IsChaseSpeedValid
  /// are read directly. The other four are reached through PriceLimit.CanApply,
  /// MinChaseSize.ParameterValue.IsValid, MinClipSize.IsValid and MaxClipSize.IsValid. Each emitted
  /// PropertyValues holds them as p1 to p6 in exactly that order. Code that reads the tuple by
  /// position therefore depends on the argument order of the final CombineLatest call, and
  /// reordering those arguments silently swaps meanings.
  /// </summary>
  private static IObservable<PropertyValues<bool, bool, bool, bool, bool, bool>> __WhenAnyValue_7FFFDA09267C1D76(LimitChaseTicketViewModel obj)
  {
    // Default observer for IsChaseDistanceValid, built before the plugin lookup so it is ready if
    // no plugin is found. It reacts to the "IsChaseDistanceValid" change notification and reads
    // the value through the getter lambda. The explicit cast to INotifyPropertyChanged throws
    // InvalidCastException if the view model does not implement that interface.
    PropertyObservable<bool> __propObs1 = new PropertyObservable<bool>((System.ComponentModel.INotifyPropertyChanged)obj, "IsChaseDistanceValid", (System.ComponentModel.INotifyPropertyChanged __o) => ((LimitChaseTicketViewModel)__o).IsChaseDistanceValid, useParentAffinity: true);
    // Looks up a plugin for this property name on LimitChaseTicketViewModel. The same 5 and false
    // are passed at every lookup and Choose call in this file, so all levels are judged against
    // one threshold. A null result means no plugin qualified.
    global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __pluginForProp1 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(LimitChaseTicketViewModel), "IsChaseDistanceValid", 5, false);
    // Typed as IObservable<bool> so that either branch's observer fits the first CombineLatest
    // argument.
    IObservable<bool> __propObs1_p1;
    // The plugin branch is taken only when the lookup returned an instance. Otherwise the
    // PropertyObservable above is used unchanged, so exactly one observer per property is
    // subscribed.
    if (__pluginForProp1 != null)
    {
      // The plugin observer receives the plugin, the target, and the Body of a member expression
      // (the property access itself, not the surrounding lambda). It also gets the name and a
      // getter, so it can both watch and read the value. The trailing false, true pair is the same
      // at every plugin observer in this file.
      PluginPropertyObservable<bool> __pluginObs1 = new PluginPropertyObservable<bool>(__pluginForProp1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, bool>>)(__e => __e.IsChaseDistanceValid)).Body, "IsChaseDistanceValid", (object __o) => ((LimitChaseTicketViewModel)__o).IsChaseDistanceValid, false, true);
      // The plugin observer replaces the default one for p1.
      __propObs1_p1 = __pluginObs1;
    }
    else
    {
      // No plugin was found, so p1 comes from INotifyPropertyChanged events.
      __propObs1_p1 = __propObs1;
    }

    // Same pattern as above, for IsChaseSpeedValid, which becomes p2 of the tuple. Like p1, it is
    // not wrapped in DistinctUntilChanged below.
    PropertyObservable<bool> __propObs2 = new PropertyObservable<bool>((System.ComponentModel.INotifyPropertyChanged)obj, "IsChaseSpeedValid", (System.ComponentModel.INotifyPropertyChanged __o) => ((LimitChaseTicketViewModel)__o).IsChaseSpeedValid, useParentAffinity: true);
    // Plugin lookup for IsChaseSpeedValid, with the same arguments as the lookup for p1.
    global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __pluginForProp2 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(LimitChaseTicketViewModel), "IsChaseSpeedValid", 5, false);
    // Holds the chosen observer for p2.
    IObservable<bool> __propObs2_p2;
    // Chooses the plugin observer only when the lookup found one.
    if (__pluginForProp2 != null)
    {
      // Plugin-backed observer for IsChaseSpeedValid, built from the member expression body and
      // getter.
      PluginPropertyObservable<bool> __pluginObs2 = new PluginPropertyObservable<bool>(__pluginForProp2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, bool>>)(__e => __e.IsChaseSpeedValid)).Body, "IsChaseSpeedValid", (object __o) => ((LimitChaseTicketViewModel)__o).IsChaseSpeedValid, false, true);
      // The plugin observer becomes p2's source.
      __propObs2_p2 = __pluginObs2;
    }
    else
    {
      // Falls back to the event-based observer for p2.
      __propObs2_p2 = __propObs2;
    }

    // PriceLimit is watched as an object, not a flag, because its CanApply value is observed one
    // level deeper in the return statement. Unlike the two bool members, the last argument here is
    // passed positionally as false.
    PropertyObservable<OptionalPriceTicketParameter> __propObs3 = new PropertyObservable<OptionalPriceTicketParameter>((System.ComponentModel.INotifyPropertyChanged)obj, "PriceLimit", (System.ComponentModel.INotifyPropertyChanged __o) => ((LimitChaseTicketViewModel)__o).PriceLimit, false);
    // Plugin lookup for PriceLimit on LimitChaseTicketViewModel.
    global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __pluginForProp3 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(LimitChaseTicketViewModel), "PriceLimit", 5, false);
    // Holds whichever PriceLimit observer is chosen; it becomes the parent stream for p3.
    IObservable<OptionalPriceTicketParameter> __propObs3_p3;
    // Uses the plugin observer only when one was found.
    if (__pluginForProp3 != null)
    {
      // Plugin-backed observer for PriceLimit.
      PluginPropertyObservable<OptionalPriceTicketParameter> __pluginObs3 = new PluginPropertyObservable<OptionalPriceTicketParameter>(__pluginForProp3, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, OptionalPriceTicketParameter>>)(__e => __e.PriceLimit)).Body, "PriceLimit", (object __o) => ((LimitChaseTicketViewModel)__o).PriceLimit, false, true);
      // The plugin observer feeds the CanApply switch for p3.
      __propObs3_p3 = __pluginObs3;
    }
    else
    {
      // Falls back to change notifications for PriceLimit.
      __propObs3_p3 = __propObs3;
    }

    // MinChaseSize yields an OptionalTicketParameter wrapping an AlgoClipSizeConversionHelper. The
    // return statement goes two levels deeper, through ParameterValue to IsValid, to produce p4.
    PropertyObservable<OptionalTicketParameter<AlgoClipSizeConversionHelper>> __propObs4 = new PropertyObservable<OptionalTicketParameter<AlgoClipSizeConversionHelper>>((System.ComponentModel.INotifyPropertyChanged)obj, "MinChaseSize", (System.ComponentModel.INotifyPropertyChanged __o) => ((LimitChaseTicketViewModel)__o).MinChaseSize, false);
    // Plugin lookup for MinChaseSize.
    global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __pluginForProp4 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(LimitChaseTicketViewModel), "MinChaseSize", 5, false);
    // Holds the MinChaseSize observer that is the outermost parent of the p4 chain.
    IObservable<OptionalTicketParameter<AlgoClipSizeConversionHelper>> __propObs4_p4;
    // Uses the plugin observer only when one was found.
    if (__pluginForProp4 != null)
    {
      // Plugin-backed observer for MinChaseSize.
      PluginPropertyObservable<OptionalTicketParameter<AlgoClipSizeConversionHelper>> __pluginObs4 = new PluginPropertyObservable<OptionalTicketParameter<AlgoClipSizeConversionHelper>>(__pluginForProp4, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, OptionalTicketParameter<AlgoClipSizeConversionHelper>>>)(__e => __e.MinChaseSize)).Body, "MinChaseSize", (object __o) => ((LimitChaseTicketViewModel)__o).MinChaseSize, false, true);
      // The plugin observer becomes the root of the p4 chain.
      __propObs4_p4 = __pluginObs4;
    }
    else
    {
      // Falls back to change notifications for MinChaseSize.
      __propObs4_p4 = __propObs4;
    }

    // MinClipSize is an AlgoClipSizeRatioConversionHelper; its IsValid flag becomes p5.
    PropertyObservable<AlgoClipSizeRatioConversionHelper> __propObs5 = new PropertyObservable<AlgoClipSizeRatioConversionHelper>((System.ComponentModel.INotifyPropertyChanged)obj, "MinClipSize", (System.ComponentModel.INotifyPropertyChanged __o) => ((LimitChaseTicketViewModel)__o).MinClipSize, false);
    // Plugin lookup for MinClipSize.
    global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __pluginForProp5 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(LimitChaseTicketViewModel), "MinClipSize", 5, false);
    // Holds the MinClipSize observer, the parent stream for p5.
    IObservable<AlgoClipSizeRatioConversionHelper> __propObs5_p5;
    // Uses the plugin observer only when one was found.
    if (__pluginForProp5 != null)
    {
      // Plugin-backed observer for MinClipSize.
      PluginPropertyObservable<AlgoClipSizeRatioConversionHelper> __pluginObs5 = new PluginPropertyObservable<AlgoClipSizeRatioConversionHelper>(__pluginForProp5, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, AlgoClipSizeRatioConversionHelper>>)(__e => __e.MinClipSize)).Body, "MinClipSize", (object __o) => ((LimitChaseTicketViewModel)__o).MinClipSize, false, true);
      // The plugin observer feeds the IsValid switch for p5.
      __propObs5_p5 = __pluginObs5;
    }
    else
    {
      // Falls back to change notifications for MinClipSize.
      __propObs5_p5 = __propObs5;
    }

    // MaxClipSize has the same type as MinClipSize; its IsValid flag becomes p6.
    PropertyObservable<AlgoClipSizeRatioConversionHelper> __propObs6 = new PropertyObservable<AlgoClipSizeRatioConversionHelper>((System.ComponentModel.INotifyPropertyChanged)obj, "MaxClipSize", (System.ComponentModel.INotifyPropertyChanged __o) => ((LimitChaseTicketViewModel)__o).MaxClipSize, false);
    // Plugin lookup for MaxClipSize.
    global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __pluginForProp6 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(LimitChaseTicketViewModel), "MaxClipSize", 5, false);
    // Holds the MaxClipSize observer, the parent stream for p6.
    IObservable<AlgoClipSizeRatioConversionHelper> __propObs6_p6;
    // Uses the plugin observer only when one was found.
    if (__pluginForProp6 != null)
    {
      // Plugin-backed observer for MaxClipSize.
      PluginPropertyObservable<AlgoClipSizeRatioConversionHelper> __pluginObs6 = new PluginPropertyObservable<AlgoClipSizeRatioConversionHelper>(__pluginForProp6, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, AlgoClipSizeRatioConversionHelper>>)(__e => __e.MaxClipSize)).Body, "MaxClipSize", (object __o) => ((LimitChaseTicketViewModel)__o).MaxClipSize, false, true);
      // The plugin observer feeds the IsValid switch for p6.
      __propObs6_p6 = __pluginObs6;
    }
    else
    {
      // Falls back to change notifications for MaxClipSize.
      __propObs6_p6 = __propObs6;
    }

    // p1 and p2 pass through as they are. p3 to p6 each switch to a new inner stream for every
    // parent value, and a null parent gives ImmediateReturnSignal(default), which is false.
    // Example: MinChaseSize is set to a parameter whose ParameterValue is null. The inner switch
    // yields a null helper, so p4 is false. Once ParameterValue becomes a helper whose IsValid is
    // true, p4 turns true. Each nested level calls Choose with a fresh PropertyObservable on that
    // parent using useParentAffinity false. Only the four nested streams are wrapped in
    // DistinctUntilChanged.
    return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest(__propObs1_p1, __propObs2_p2, global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::System.Nullable<decimal>>, bool>(__propObs3_p3, (global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::System.Nullable<decimal>> __parent1) => __parent1 is null ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<bool>(default) : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(__parent1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::System.Nullable<decimal>>, bool>>)(__e => __e.CanApply)).Body, "CanApply", false, 5, (object __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::System.Nullable<decimal>>)__o).CanApply, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((System.ComponentModel.INotifyPropertyChanged)__parent1, "CanApply", (System.ComponentModel.INotifyPropertyChanged __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::System.Nullable<decimal>>)__o).CanApply, useParentAffinity: false)))), global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, bool>(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>(__propObs4_p4, (__propObs3_p1) => __propObs3_p1 is null ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>(default) : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>(__propObs3_p1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>>)(__e => __e.ParameterValue)).Body, "ParameterValue", false, 5, (object __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>)__o).ParameterValue, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>((System.ComponentModel.INotifyPropertyChanged)__propObs3_p1, "ParameterValue", (System.ComponentModel.INotifyPropertyChanged __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>)__o).ParameterValue, useParentAffinity: false))), (global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper __parent2) => __parent2 is null ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<bool>(default) : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(__parent2, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, bool>>)(__e => __e.IsValid)).Body, "IsValid", false, 5, (object __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).IsValid, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((System.ComponentModel.INotifyPropertyChanged)__parent2, "IsValid", (System.ComponentModel.INotifyPropertyChanged __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).IsValid, useParentAffinity: false)))), global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, bool>(__propObs5_p5, (global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper __parent3) => __parent3 is null ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<bool>(default) : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(__parent3, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, bool>>)(__e => __e.IsValid)).Body, "IsValid", false, 5, (object __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).IsValid, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((System.ComponentModel.INotifyPropertyChanged)__parent3, "IsValid", (System.ComponentModel.INotifyPropertyChanged __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).IsValid, useParentAffinity: false)))), global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, bool>(__propObs6_p6, (global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper __parent4) => __parent4 is null ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<bool>(default) : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(__parent4, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, bool>>)(__e => __e.IsValid)).Body, "IsValid", false, 5, (object __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).IsValid, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((System.ComponentModel.INotifyPropertyChanged)__parent4, "IsValid", (System.ComponentModel.INotifyPropertyChanged __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).IsValid, useParentAffinity: false)))), (bool p1, bool p2, bool p3, bool p4, bool p5, bool p6) => new PropertyValues<bool, bool, bool, bool, bool, bool>(p1, p2, p3, p4, p5, p6));
  }

  /// <summary>
  /// Extension with the shape of a WhenAnyValue call on LimitOrderTicketViewModel. property1, its
  /// expression text, and the caller file and line are never read. Which member is watched is fixed
  /// inside the private helper, not by the lambda the caller passes.
  /// </summary>
  internal static IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> __Intercept_WhenAnyValue_0000265ADDDA5598(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression =  "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath =  "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber =  0)
  {
    // Only the monitored object is passed on.
    return __WhenAnyValue_0000265ADDDA5598(objectToMonitor);
  }

  /// <summary>
  /// Watches TicketData alone, with no null handling or DistinctUntilChanged. The member expression
  /// is typed on TicketViewModelBase, while the default observer's getter casts to
  /// LimitOrderTicketViewModel.
  /// </summary>
  private static IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?> __WhenAnyValue_0000265ADDDA5598(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel obj)
  {
    // Choose receives the member expression body, name, the shared 5 and a getter, plus a ready
    // default PropertyObservable on obj. Here that observer uses useParentAffinity true, as the
    // top-level flags in the chase helper do.
    return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>>)(__e => __e.TicketData)).Body, "TicketData", false, 5, (object __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>((System.ComponentModel.INotifyPropertyChanged)obj, "TicketData", (System.ComponentModel.INotifyPropertyChanged __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel)__o).TicketData, useParentAffinity: true));
  }

  /// <summary>
  /// Extension for a WhenAnyValue call that yields an instrument DTO. As above, the lambda and
  /// caller-info arguments are unused and only the object is forwarded.
  /// </summary>
  internal static IObservable<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO?> __Intercept_WhenAnyValue_0000265A7A1BA527(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel, global::MITEVEX.Models.DTO.Public.SWInstrumentDTO?>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression =  "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath =  "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber =  0)
  {
    // Forwards the monitored object to the three-level helper below.
    return __WhenAnyValue_0000265A7A1BA527(objectToMonitor);
  }

  /// <summary>
  /// Follows TicketData, then SelectedInstrument, then Instrument. The result is null whenever any
  /// link in that chain is null.
  /// </summary>
  private static IObservable<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO?> __WhenAnyValue_0000265A7A1BA527(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel obj)
  {
    // The root observer for TicketData. Unlike the one-level TicketData helper above, it passes
    // useParentAffinity false.
    PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?> __propObs1 = new PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>((System.ComponentModel.INotifyPropertyChanged)obj, "TicketData", (System.ComponentModel.INotifyPropertyChanged __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel)__o).TicketData, useParentAffinity: false);
    // The plugin lookup is keyed on TicketViewModelBase, the type the member expression names, not
    // on LimitOrderTicketViewModel as in the chase helper.
    global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __pluginForProp1 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase), "TicketData", 5, false);
    // Holds the chosen TicketData observer, the root of the chain.
    IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?> __propObs1_p1;
    // Uses the plugin observer only when the lookup found one.
    if (__pluginForProp1 != null)
    {
      // Plugin-backed TicketData observer; its getter casts to TicketViewModelBase.
      PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?> __pluginObs1 = new PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>(__pluginForProp1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel?>>)(__e => __e.TicketData)).Body, "TicketData", (object __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData, false, true);
      // The plugin observer becomes the chain's root.
      __propObs1_p1 = __pluginObs1;
    }
    else
    {
      // Falls back to change notifications for TicketData.
      __propObs1_p1 = __propObs1;
    }

    // The inner switch maps each TicketData to a stream of its SelectedInstrument, or to null when
    // TicketData is null. The outer switch maps each InstrumentViewModel to its Instrument, or to
    // null. For example, if TicketData is replaced by null, the chain emits null for the
    // instrument and then null for the DTO. DistinctUntilChanged applies only to the final DTO
    // stream, so repeated equal DTOs reach subscribers once.
    return global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel, global::MITEVEX.Models.DTO.Public.SWInstrumentDTO?>(new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__propObs1_p1, (global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel __parent1) => __parent1 is null ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(null!) : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(__parent1, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>>)(__e => __e.SelectedInstrument)).Body, "SelectedInstrument", false, 5, (object __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>((System.ComponentModel.INotifyPropertyChanged)__parent1, "SelectedInstrument", (System.ComponentModel.INotifyPropertyChanged __o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument, useParentAffinity: false))), (global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel __parent2) => __parent2 is null ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO?>(null) : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO?>(__parent2, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel, global::MITEVEX.Models.DTO.Public.SWInstrumentDTO?>>)(__e => __e.Instrument)).Body, "Instrument", false, 5, (object __o) => ((global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel)__o).Instrument, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO?>((System.ComponentModel.INotifyPropertyChanged)__parent2, "Instrument", (System.ComponentModel.INotifyPropertyChanged __o) => ((global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel)__o).Instrument, useParentAffinity: false))));
  }

  /// <summary>
  /// Extension for a WhenAnyValue call that yields a TimeInForce. It uses plain rather than
  /// global:: qualified type names, but it follows the same forwarding rule, leaving its lambda and
  /// caller-info arguments unread.
  /// </summary>
  internal static IObservable<MITEVEX.Models.EngineModels.TimeInForce> __Intercept_WhenAnyValue_0000265A5135746E(this MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel objectToMonitor, System.Linq.Expressions.Expression<System.Func<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitOrderTicketViewModel, MITEVEX.Models.EngineModels.TimeInForce>> property1, [System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
  {
    // Delegates to the private helper with the matching suffix, which decides what is observed.
    return __WhenAnyValue_0000265A5135746E(objectToMonitor);
  }
}
