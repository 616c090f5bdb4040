/*
 * Turns property watches on several view models into observables built from property names and
 * static getters. Each interceptor method hands the monitored object to a private builder that
 * carries the same hex suffix. Single-property builders pass an expression body, the property name
 * and a ready-made PropertyObservable fallback to PluginObservationSource.Choose, which picks how
 * the property is observed. Multi-property and mapping builders instead start each property with a
 * PropertyObservable, ask ObservationAffinityChecker for a plugin, and swap in a
 * PluginPropertyObservable when one is found, before merging or mapping the streams. No field
 * holds state between calls, so each call builds a new chain and runs its inline plugin lookups
 * while that chain is built.
 */
namespace ReactiveUI.Binding.Generated.Interceptors;

using global::System;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Reactive.Concurrency;
using global::ReactiveUI.Binding;
using global::ReactiveUI.Binding.Reactive;
using Observables = global::ReactiveUI.Binding.Reactive.Observables;
using Advanced = global::ReactiveUI.Primitives.Reactive.Advanced;
using Linq = global::System.Linq.Expressions;
using LinqExtensions = global::ReactiveUI.Primitives.Reactive.LinqExtensions;
using global::MITEVEX.ViewModels;
using global::MITEVEX.ViewModels.ViewModels;
using global::MITEVEX.ViewModels.ViewModels.DMA;
using global::MITEVEX.ViewModels.ViewModels.DMA.FixTagReference;
using global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding;
using global::MITEVEX.ViewModels.ViewModels.DMA.MDIWindows;
using global::MITEVEX.ViewModels.ViewModels.DMA.Messages;
using global::MITEVEX.ViewModels.ViewModels.DMA.Notification;
using global::MITEVEX.ViewModels.ViewModels.DMA.TickerDetails;
using global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation;
using global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.FixOrderTicket;
using global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.RestOrderTicket;
using global::MITEVEX.ViewModels.ViewModels.Instruments;
using global::System.ComponentModel;
using global::System.Threading;

internal static partial class __ReactiveUIGeneratedBindings
{
        /// <summary>
        /// Handles a two-property watch of StartTime and EndTime on a HistoricalFundingViewModel.
        /// The result depends only on objectToMonitor, because the builder sets which properties
        /// are watched. Changing the lambdas passed as property1 or property2 does not change what
        /// is observed; the builder has to change instead.
        /// </summary>
        internal static IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<global::System.DateTime, global::System.DateTime>> __Intercept_WhenAnyValue_7FFFD0B74A232CB4(this global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel, global::System.DateTime>> property1, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel, global::System.DateTime>> property2, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerArgumentExpression("property2")] string property2Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            // Each call builds a fresh observable chain and no field in this class caches one, so
            // two calls for the same view model give two independent chains.
            return __WhenAnyValue_7FFFD0B74A232CB4(objectToMonitor);
        }

        /// <summary>
        /// Builds one source per property and merges them, so each property's way of being observed
        /// is settled on its own before they are combined.
        /// </summary>
        static IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<global::System.DateTime, global::System.DateTime>> __WhenAnyValue_7FFFD0B74A232CB4(global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel obj)
        {
            // The default source watches StartTime through INotifyPropertyChanged, and the
            // explicit cast throws InvalidCastException if the view model does not implement that
            // interface. The getter is a static lambda that casts its argument, so it captures
            // nothing and reads the value from whatever object it is handed.
            global::System.IObservable<global::System.DateTime> __customObservable1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.DateTime>((INotifyPropertyChanged)obj, "StartTime", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel)__o).StartTime, true);
            {
                // Looks up a plugin for this declared type and property name, passing the same 5
                // and false as every other lookup in this file. The surrounding braces scope the
                // variable plugin, which lets the EndTime step declare it again without a compile
                // error.
                var plugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel), "StartTime", 5, false);
                // A null result keeps the default built above. Otherwise that default is dropped
                // and replaced by a PluginPropertyObservable given the plugin, the object, the
                // member-access body of the StartTime lambda, the name and the same kind of static
                // getter. The default is constructed even when it ends up replaced.
                __customObservable1 = plugin is null
                    ? __customObservable1
                    : new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::System.DateTime>(plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel, global::System.DateTime>>)(__e => __e.StartTime)).Body, "StartTime", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel)__o).StartTime, false, true);
            }

            // EndTime goes through the same steps on its own, so its source is chosen
            // independently: StartTime could use a plugin while EndTime keeps the
            // INotifyPropertyChanged default, or the other way round.
            global::System.IObservable<global::System.DateTime> __customObservable2 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.DateTime>((INotifyPropertyChanged)obj, "EndTime", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel)__o).EndTime, true);
            {
                // A second lookup is needed because the lookup takes the property name as well as
                // the type, so the result for StartTime says nothing about EndTime.
                var plugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel), "EndTime", 5, false);
                __customObservable2 = plugin is null
                    ? __customObservable2
                    : new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::System.DateTime>(plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel, global::System.DateTime>>)(__e => __e.EndTime)).Body, "EndTime", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel)__o).EndTime, false, true);
            }


            // Pairs the latest StartTime with the latest EndTime in a PropertyValues, with p1
            // taken from the first source and p2 from the second. For example, once start S1 and
            // end E1 have been seen, a new start S2 yields the pair (S2, E1); the unchanged end
            // value is reused rather than waited for.
            return LinqExtensions.CombineLatest<global::System.DateTime, global::System.DateTime, global::ReactiveUI.Binding.Reactive.PropertyValues<global::System.DateTime, global::System.DateTime>>(__customObservable1, __customObservable2, (p1, p2) => new global::ReactiveUI.Binding.Reactive.PropertyValues<global::System.DateTime, global::System.DateTime>(p1, p2));


        }
        /// <summary>
        /// Handles a single watch of SelectedTimeSpan, whose values are of the nested
        /// FundingTimeSpans type; like the other single-property interceptors, it passes on only
        /// the object.
        /// </summary>
        internal static IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel.FundingTimeSpans> __Intercept_WhenAnyValue_7FFFD0B71EC51BAA(this global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel.FundingTimeSpans>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFD0B71EC51BAA(objectToMonitor);
        }

        static IObservable<global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel.FundingTimeSpans> __WhenAnyValue_7FFFD0B71EC51BAA(global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel obj)
        {
            // Choose receives the member-access body of the SelectedTimeSpan lambda, the property
            // name, false, 5, a static getter and a fallback PropertyObservable. The fallback is
            // created before Choose is called, so its construction, including the
            // INotifyPropertyChanged cast that throws for a non-implementing object, runs on every
            // call.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel.FundingTimeSpans>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel.FundingTimeSpans>>)(__e => __e.SelectedTimeSpan)).Body, "SelectedTimeSpan", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel)__o).SelectedTimeSpan,
              new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel.FundingTimeSpans>((INotifyPropertyChanged)obj, "SelectedTimeSpan", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding.HistoricalFundingViewModel)__o).SelectedTimeSpan, true));
        }
        /// <summary>
        /// Handles a watch of SelectedInstrument on an AccountInformationViewModel. The value is
        /// reference-typed, so code downstream must cope with null.
        /// </summary>
        internal static IObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel> __Intercept_WhenAnyValue_00002AF13679C779(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AccountInformationViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AccountInformationViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_00002AF13679C779(objectToMonitor);
        }

        static IObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel> __WhenAnyValue_00002AF13679C779(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AccountInformationViewModel obj)
        {
            // Same shape as the SelectedTimeSpan builder. The property name string and the getters
            // are passed separately, and nothing here checks that they agree, so all of them must
            // keep naming SelectedInstrument.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AccountInformationViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>>)(__e => __e.SelectedInstrument)).Body, "SelectedInstrument", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AccountInformationViewModel)__o).SelectedInstrument,
              new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>((INotifyPropertyChanged)obj, "SelectedInstrument", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AccountInformationViewModel)__o).SelectedInstrument, true));
        }
        /// <summary>
        /// Handles a watch of MarginMode on an AdjustAccountInstrumentViewModel, with values of the
        /// MarginMode type from MITEVEX.Models.EngineModels.
        /// </summary>
        internal static IObservable<global::MITEVEX.Models.EngineModels.MarginMode> __Intercept_WhenAnyValue_00000C377614EE36(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel, global::MITEVEX.Models.EngineModels.MarginMode>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_00000C377614EE36(objectToMonitor);
        }

        static IObservable<global::MITEVEX.Models.EngineModels.MarginMode> __WhenAnyValue_00000C377614EE36(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel obj)
        {
            // The name string goes to both Choose and the fallback. Renaming the MarginMode
            // property means editing both strings as well as the lambdas; the lambdas would stop
            // compiling after a rename, but the strings would not.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.Models.EngineModels.MarginMode>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel, global::MITEVEX.Models.EngineModels.MarginMode>>)(__e => __e.MarginMode)).Body, "MarginMode", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel)__o).MarginMode,
              new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.Models.EngineModels.MarginMode>((INotifyPropertyChanged)obj, "MarginMode", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel)__o).MarginMode, true));
        }
        /// <summary>
        /// Values are decimal?, so a subscriber has to handle null as well as numbers.
        /// </summary>
        internal static IObservable<decimal?> __Intercept_WhenAnyValue_00000C3706DD34DF(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel, decimal?>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_00000C3706DD34DF(objectToMonitor);
        }

        static IObservable<decimal?> __WhenAnyValue_00000C3706DD34DF(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel obj)
        {
            // LeverageSelected follows the same Choose pattern, and its fallback passes true as
            // its last argument like the other single-property fallbacks here.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<decimal?>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel, decimal?>>)(__e => __e.LeverageSelected)).Body, "LeverageSelected", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel)__o).LeverageSelected,
              new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<decimal?>((INotifyPropertyChanged)obj, "LeverageSelected", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel)__o).LeverageSelected, true));
        }
        /// <summary>
        /// Handles a bool watch on AdjustAccountInstrumentViewModel whose value the builder derives
        /// from AccountInstrument instead of reading a bool property: true when AccountInstrument
        /// is null, false otherwise.
        /// </summary>
        internal static IObservable<bool> __Intercept_WhenAnyValue_00000C376A1A5AE5(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel, bool>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            // The derivation lives wholly in the builder, so the lambda given as property1 has no
            // say in what is computed.
            return __WhenAnyValue_00000C376A1A5AE5(objectToMonitor);
        }

        /// <summary>
        /// Watches one property and then maps it, so it uses an inline plugin lookup before the
        /// mapping step instead of Choose.
        /// </summary>
        static IObservable<bool> __WhenAnyValue_00000C376A1A5AE5(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel obj)
        {
            // This is the only PropertyObservable in the file whose last argument is false instead
            // of true; the plugin variant below still passes false, true like the others.
            global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel> __customObservable1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>((INotifyPropertyChanged)obj, "AccountInstrument", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel)__o).AccountInstrument, false);
            {
                // The lookup is keyed by the declaring view model type and AccountInstrument. As
                // in the StartTime step, a null result keeps the default and a found plugin
                // replaces it with a PluginPropertyObservable over the AccountInstrument member
                // access.
                var plugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel), "AccountInstrument", 5, false);
                __customObservable1 = plugin is null
                    ? __customObservable1
                    : new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>(plugin, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel, global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel>>)(__e => __e.AccountInstrument)).Body, "AccountInstrument", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation.AdjustAccountInstrumentViewModel)__o).AccountInstrument, false, true);
            }

            // Each instrument is mapped to a one-value observable, true for null and false
            // otherwise, and SwitchMapSignal follows the newest of these. DistinctUntilChanged
            // then drops repeats. For example, instruments null, A, B, null give true, false,
            // false, true, and subscribers see true, false, true, so moving between two non-null
            // instruments emits nothing.
            return LinqExtensions.DistinctUntilChanged<bool>(new Advanced.SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Instruments.InstrumentViewModel, bool>(__customObservable1, static instrument => instrument is null ? Observables.Observable.Return(true) : Observables.Observable.Return(false)));


        }
        /// <summary>
        /// Handles a watch of DefaultCurrency on an AlgoParameterConversionHelperBase. This pair
        /// and the next two differ only in the property name and the hex suffix.
        /// </summary>
        internal static IObservable<string> __Intercept_WhenAnyValue_7FFFE85C63DC5FB8(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase, string>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFE85C63DC5FB8(objectToMonitor);
        }

        static IObservable<string> __WhenAnyValue_7FFFE85C63DC5FB8(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase obj)
        {
            // Nothing in this builder filters or deduplicates the string values, so empty, null or
            // repeated currencies reach subscribers as the chosen source emits them.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<string>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase, string>>)(__e => __e.DefaultCurrency)).Body, "DefaultCurrency", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase)__o).DefaultCurrency,
              new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>((INotifyPropertyChanged)obj, "DefaultCurrency", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase)__o).DefaultCurrency, true));
        }
        /// <summary>
        /// Same as the DefaultCurrency interceptor but for AlternateCurrency; the suffix alone
        /// decides which builder, and so which property, is used.
        /// </summary>
        internal static IObservable<string> __Intercept_WhenAnyValue_7FFFE85C9B024C07(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase, string>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFE85C9B024C07(objectToMonitor);
        }

        static IObservable<string> __WhenAnyValue_7FFFE85C9B024C07(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase obj)
        {
            // Both getters and the name string must keep naming AlternateCurrency, since Choose
            // and the fallback each receive them separately.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<string>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase, string>>)(__e => __e.AlternateCurrency)).Body, "AlternateCurrency", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase)__o).AlternateCurrency,
              new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>((INotifyPropertyChanged)obj, "AlternateCurrency", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase)__o).AlternateCurrency, true));
        }
        /// <summary>
        /// Handles SelectedCurrency when the call site's static type is
        /// AlgoParameterConversionHelperBase; a separate interceptor below covers the same property
        /// when the static type is AlgoTicketDataConversionHelper.
        /// </summary>
        internal static IObservable<string> __Intercept_WhenAnyValue_7FFFE85C8DBE9BD4(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase, string>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFE85C8DBE9BD4(objectToMonitor);
        }

        static IObservable<string> __WhenAnyValue_7FFFE85C8DBE9BD4(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase obj)
        {
            // Uses the same arguments as the two currency builders above, apart from the name,
            // lambda and getters, which all point at SelectedCurrency.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<string>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase, string>>)(__e => __e.SelectedCurrency)).Body, "SelectedCurrency", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase)__o).SelectedCurrency,
              new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>((INotifyPropertyChanged)obj, "SelectedCurrency", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase)__o).SelectedCurrency, true));
        }
        /// <summary>
        /// Handles a SelectedCurrency watch on an AlgoTicketDataConversionHelper, with its own
        /// suffix and builder, separate from the base-type interceptor with the same property.
        /// </summary>
        internal static IObservable<string> __Intercept_WhenAnyValue_7FFFEDDBDB4FFE52(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, string>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFEDDBDB4FFE52(objectToMonitor);
        }

        static IObservable<string> __WhenAnyValue_7FFFEDDBDB4FFE52(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper obj)
        {
            // The plugin path's expression and getter are typed over
            // AlgoParameterConversionHelperBase, while the fallback getter casts to
            // AlgoTicketDataConversionHelper. Both read SelectedCurrency, and the cast in
            // whichever path is used must succeed for obj.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<string>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase, string>>)(__e => __e.SelectedCurrency)).Body, "SelectedCurrency", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase)__o).SelectedCurrency,
              new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>((INotifyPropertyChanged)obj, "SelectedCurrency", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).SelectedCurrency, true));
        }
        /// <summary>
        /// These three interceptors share one signature and differ only in suffix, so the suffix
        /// alone picks the builder and therefore which decimal? property is watched.
        /// </summary>
        internal static IObservable<decimal?> __Intercept_WhenAnyValue_7FFFEDDC3542D678(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, decimal?>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFEDDC3542D678(objectToMonitor);
        }

        /// <summary>
        /// Passes the object to the builder with suffix 36BDE1EC; the property watched is set
        /// there, not by property1.
        /// </summary>
        internal static IObservable<decimal?> __Intercept_WhenAnyValue_7FFFEDDC36BDE1EC(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, decimal?>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFEDDC36BDE1EC(objectToMonitor);
        }

        /// <summary>
        /// Passes the object to the builder with suffix F133B3BF, and as with the two before it,
        /// the lambda supplied by the caller does not select the property.
        /// </summary>
        internal static IObservable<decimal?> __Intercept_WhenAnyValue_7FFFEDDBF133B3BF(this global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper, decimal?>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            return __WhenAnyValue_7FFFEDDBF133B3BF(objectToMonitor);
        }

        /// <summary>
        /// Serves the 3542D678 interceptor above. Values are decimal?, so null can reach
        /// subscribers.
        /// </summary>
        static IObservable<decimal?> __WhenAnyValue_7FFFEDDC3542D678(global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper obj)
        {
            // Watches ValueInSelectedCurrency with the same split as the SelectedCurrency builder:
            // the plugin expression and getter use the base type, while the fallback getter casts
            // to the concrete helper, and each cast must hold for obj.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<decimal?>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase, decimal?>>)(__e => __e.ValueInSelectedCurrency)).Body, "ValueInSelectedCurrency", false, 5, static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoParameterConversionHelperBase)__o).ValueInSelectedCurrency,
              new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<decimal?>((INotifyPropertyChanged)obj, "ValueInSelectedCurrency", static __o => ((global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers.AlgoTicketDataConversionHelper)__o).ValueInSelectedCurrency, true));
        }
}
