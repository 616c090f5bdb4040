#nullable enable
using System.Diagnostics.CodeAnalysis;
using ReactiveUI.Binding.Observables;
using System.Linq.Expressions;
using System;

namespace ReactiveUI.Binding.Generated.Interceptors;

[ExcludeFromCodeCoverage]
internal static partial class __ReactiveUIGeneratedBindings
{
    private static global::System.IObservable<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO> __WhenAnyValue_7FFFDA08D7253EF3(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel obj)
    {
        global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> propertyObservable = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(
            (global::System.ComponentModel.INotifyPropertyChanged)obj, 
            "TicketData",
            static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel)(object)__o).TicketData,
            false
        );

        global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> parentPipe2;
        var pluginProperty = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase), "TicketData", 5, false);
        if (pluginProperty != null)
        {
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel> probePipe = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(
                pluginProperty,
                obj,
                ((Expression<System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>>)(__e => __e.TicketData)).Body,
                "TicketData",
                static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.TicketViewModelBase)__o).TicketData,
                false,
                true
            );
            parentPipe2 = probePipe;
        }
        else
        {
            parentPipe2 = propertyObservable;
        }

        return global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>(
            new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel, global::MITEVEX.Models.DTO.Public.SWInstrumentDTO>(
                new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(
                    parentPipe2,
                    __parent1 => __parent1 is null
                        ? new global::ReactiveUI.Primitives.Advanced.ImmediateReturnSignal<MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>(null)
                        : global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>(
                            __parent1,
                            ((Expression<System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>>)(__e => __e.SelectedInstrument)).Body,
                            "SelectedInstrument",
                            false,
                            5,
                            static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)__o).SelectedInstrument,
                            new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel?>(
                                (global::System.ComponentModel.INotifyPropertyChanged)__parent1, 
                                "SelectedInstrument",
                                static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel)(global::System.ComponentModel.INotifyPropertyChanged)__o).SelectedInstrument,
                                false
                            )
                        )
                ),
                static __parent2 => __parent2.WhenAnyValue(static __e => __e.DefaultInstrument)
            )
        );
    }

    internal static global::System.IObservable<global::System.Nullable<global::System.Decimal>> __Intercept_WhenAnyValue_7FFFDA09242D9BE3(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel objectToMonitor, Expression<Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::System.Nullable<global::System.Decimal>>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] global::System.String property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] global::System.String callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] global::System.Int32 callerLineNumber = 0)
    {
        return __WhenAnyValue_7FFFDA09242D9BE3(objectToMonitor);
    }

    internal static global::System.IObservable<global::System.Nullable<global::System.Decimal>> __Intercept_WhenAnyValue_7FFFDA0983911A7F(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel objectToMonitor, Expression<Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::System.Nullable<global::System.Decimal>>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] global::System.String property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] global::System.String callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] global::System.Int32 callerLineNumber = 0)
    {
        return __WhenAnyValue_7FFFDA0983911A7F(objectToMonitor);
    }

    private static global::System.IObservable<global::System.Nullable<global::System.Decimal>> __WhenAnyValue_7FFFDA09242D9BE3(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel obj)
    {
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Nullable<global::System.Decimal>>(
            (global::System.ComponentModel.INotifyPropertyChanged)obj, 
            ((Expression<System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::System.Nullable<global::System.Decimal>>>)(__e => __e.ChaseDistance)).Body,
            "ChaseDistance",
            false,
            5,
            static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel)__o).ChaseDistance,
            new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(
                (global::System.ComponentModel.INotifyPropertyChanged)obj, 
                "ChaseDistance",
                static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel)(global::System.ComponentModel.INotifyPropertyChanged)__o).ChaseDistance,
        	    true
            )
        );
    }

    private static global::System.IObservable<global::System.Nullable<global::System.Decimal>> __WhenAnyValue_7FFFDA0983911A7F(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel obj)
    {
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Nullable<global::System.Decimal>>(
            (global::System.ComponentModel.INotifyPropertyChanged)obj, 
            ((Expression<System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::System.Nullable<global::System.Decimal>>>)(__e => __e.ChaseSpeed)).Body,
            "ChaseSpeed",
            false,
            5,
            static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel)__o).ChaseSpeed,
            new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Nullable<global::System.Decimal>>(
                (global::System.ComponentModel.INotifyPropertyChanged)obj, 
                "ChaseSpeed",
                static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel)(global::System.ComponentModel.INotifyPropertyChanged)__o).ChaseSpeed,
        	    true
            )
        );
    }

    internal static global::System.IObservable<global::System.Boolean> __Intercept_WhenAnyValue_7FFFDA08DE462467(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel objectToMonitor, Expression<Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::System.Boolean>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] global::System.String property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] global::System.String callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] global::System.Int32 callerLineNumber = 0)
    {
        return __WhenAnyValue_7FFFDA08DE462467(objectToMonitor);
    }

    internal static global::System.IObservable<global::System.Boolean> __Intercept_WhenAnyValue_7FFFDA094F2F4AA4(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel objectToMonitor, Expression<Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::System.Boolean>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] global::System.String property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] global::System.String callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] global::System.Int32 callerLineNumber = 0)
    {
        return __WhenAnyValue_7FFFDA094F2F4AA4(objectToMonitor);
    }

    private static global::System.IObservable<global::System.Boolean> __WhenAnyValue_7FFFDA08DE462467(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel obj)
    {
        global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>> propertyObservable = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>>(
            (global::System.ComponentModel.INotifyPropertyChanged)obj, 
            "MinChaseSize",
            static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel)(object)__o).MinChaseSize,
            false
        );

        global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>> parentPipe2;
        var pluginProperty = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel), "MinChaseSize", 5, false);
        if (pluginProperty != null)
        {
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>> probePipe = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>>(
                pluginProperty,
                obj,
                ((Expression<System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>>>)(__e => __e.MinChaseSize)).Body,
                "MinChaseSize",
                static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel)__o).MinChaseSize,
                false,
                true
            );
            parentPipe2 = probePipe;
        }
        else
        {
            parentPipe2 = propertyObservable;
        }

        return global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<global::System.Boolean>(
            new global::ReactiveUI.Primitives.Reactive.Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.OptionalTicketParameter<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoClipSizeConversionHelper>, global::System.Boolean>(
                parentPipe2,
                static __parent1 => __parent1.WhenAnyValue(static __e => __e.IsSpecificValue)
            )
        );
    }

    private static global::System.IObservable<global::System.Boolean> __WhenAnyValue_7FFFDA094F2F4AA4(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel obj)
    {
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Boolean>(
            (global::System.ComponentModel.INotifyPropertyChanged)obj, 
            ((Expression<System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, System.Boolean>>)(__e => __e.UseMultipleClips)).Body,
            "UseMultipleClips",
            false,
            5,
            static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel)__o).UseMultipleClips,
            new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(
                (global::System.ComponentModel.INotifyPropertyChanged)obj, 
                "UseMultipleClips",
                static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel)(global::System.ComponentModel.INotifyPropertyChanged)__o).UseMultipleClips,
        	    true
            )
        );
    }

    internal static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<global::System.Boolean, global::System.Boolean, global::System.Boolean, global::System.Boolean, global::System.Boolean, global::System.Boolean>> __Intercept_WhenAnyValue_7FFFDA09267C1D76(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel objectToMonitor, Expression<Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::System.Boolean>> property1, Expression<Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::System.Boolean>> property2, Expression<Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::System.Boolean>> property3, Expression<Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::System.Boolean>> property4, Expression<Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::System.Boolean>> property5, Expression<Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets.LimitChaseTicketViewModel, global::System.Boolean>> property6, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] global::System.String property1Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")] global::System.String property2Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property3")] global::System.String property3Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property4")] global::System.String property4Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property5")] global::System.String property5Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property6")] global::System.String property6Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] global::System.String callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] global::System.Int32 callerLineNumber = 0)
    {
        return __WhenAnyValue_7FFFDA09267C1D76(objectToMonitor);
    }
}
