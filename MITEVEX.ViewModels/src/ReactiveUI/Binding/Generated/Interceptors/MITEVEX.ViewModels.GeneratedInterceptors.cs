/*
 * Builds observables that report the current values of chosen properties on a set of view models
 * and push a new value when those properties change. Each __Intercept_ extension method takes the
 * monitored object plus property expressions and caller details, and forwards only the object to a
 * private __WhenAnyValue_ helper with the same suffix. In that helper the property names and
 * getters are written out in full. For each property, a plugin returned by
 * ObservationAffinityChecker or PluginObservationSource may take over; otherwise a
 * PropertyObservable built on INotifyPropertyChanged is used. Multi-property helpers merge the
 * per-property streams with CombineLatest into a PropertyValues tuple whose positions follow the
 * declared order.
 */
namespace ReactiveUI.Binding.Generated.Interceptors
{
    using System.Diagnostics.CodeAnalysis;
    using System.Linq.Expressions;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Runtime.CompilerServices;
    using ReactiveUI;
    using ReactiveUI.Binding;
    using ReactiveUI.Binding.Fallback;
    using ReactiveUI.Binding.Observables;
    using ReactiveUI.Primitives;
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static partial class __ReactiveUIGeneratedBindings
    {
        /// <summary>
        /// Returns a stream of seven-value PropertyValues tuples for a SettingsViewModel. The order
        /// and types of the tuple are bool, string, bool, bool, string, bool, bool, and they match
        /// property1 through property7 by position. The result depends only on objectToMonitor. The
        /// seven expressions and the caller-information parameters are not read, so the properties
        /// that are watched are the ones fixed in __WhenAnyValue_7FFFF6B22C299D25, whatever lambdas
        /// the caller passes.
        /// </summary>
        internal static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<bool, string, bool, bool, string, bool, bool>> __Intercept_WhenAnyValue_7FFFF6B22C299D25(
            this global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, bool>> property1,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, string>> property2,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, bool>> property3,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, bool>> property4,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, string>> property5,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, bool>> property6,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, bool>> property7,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")] string property2Expression = "",
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property3")] string property3Expression = "",
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property4")] string property4Expression = "",
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property5")] string property5Expression = "",
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property6")] string property6Expression = "",
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property7")] string property7Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            {
                // Passes objectToMonitor straight through with no null check here. Any handling of
                // a null object happens later, inside the casts and observable constructors of the
                // helper.
                return global::ReactiveUI.Binding.Generated.Interceptors.__ReactiveUIGeneratedBindings.__WhenAnyValue_7FFFF6B22C299D25(objectToMonitor);
            }
        }

        /// <summary>
        /// Runs the same four steps for each of the seven properties, in order: build a default
        /// observable, look for a plugin, pick one of the two, and store the pick in __pN. It then
        /// merges the seven picks. To add or reorder a property, change the PropertyValues type
        /// arguments, this sequence, the CombineLatest call and the interceptor signature together.
        /// </summary>
        private static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<bool, string, bool, bool, string, bool, bool>> __WhenAnyValue_7FFFF6B22C299D25(global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel obj)
        {
            // This is the fallback source for TelegramIsEnabled. The explicit cast means obj must
            // implement INotifyPropertyChanged, or the cast throws InvalidCastException. The
            // getter lambda takes object and casts it back to SettingsViewModel, so the value is
            // read through a direct property access rather than looked up by the name string.
            global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool> __default_1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "TelegramIsEnabled", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).TelegramIsEnabled, true);
            // Asks whether a registered ICreatesObservableForProperty plugin should handle
            // TelegramIsEnabled on SettingsViewModel instead of the default. The arguments 5 and
            // false are the same in every lookup in this class, so these calls differ only in the
            // type and the property name.
            global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty? __checker_1 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel), "TelegramIsEnabled", 5, false);
            global::System.IObservable<bool> __tmp_1;
            // A non-null checker means a plugin was found. In that case the default observable
            // built above is simply not used.
            if (__checker_1 != null)
            {
                // The lambda is cast to an Expression type so that the compiler builds an
                // expression tree. Its Body, the member access for TelegramIsEnabled, is handed to
                // the plugin together with the name and the same getter lambda used by the
                // default.
                __tmp_1 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(__checker_1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, bool>>)(__e =>
                                __e.TelegramIsEnabled)).Body, "TelegramIsEnabled", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).TelegramIsEnabled, false, true);
            }
            else
            {
                // No plugin applies, so TelegramIsEnabled is observed through the
                // PropertyObservable built above.
                __tmp_1 = __default_1;
            }

            // Both branches are widened to IObservable<bool>. This lets CombineLatest accept
            // whichever source was chosen.
            global::System.IObservable<bool> __p1 = __tmp_1;
            // The second tuple position is the string property TelegramBotToken. It follows the
            // same default, lookup and choose sequence as the first position, with string in place
            // of bool.
            global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string> __default_2 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>((global::System.ComponentModel.INotifyPropertyChanged)obj, "TelegramBotToken", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).TelegramBotToken, true);
            // This lookup is independent of the first one. A plugin may be chosen for
            // TelegramBotToken even when TelegramIsEnabled uses the default, or the other way
            // round.
            global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty? __checker_2 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel), "TelegramBotToken", 5, false);
            global::System.IObservable<string> __tmp_2;
            if (__checker_2 != null)
            {
                // The string-typed expression cast is needed because Body must describe a string
                // member. It has to match the getter and the PluginPropertyObservable<string> type
                // argument.
                __tmp_2 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<string>(__checker_2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, string>>)(__e =>
                                __e.TelegramBotToken)).Body, "TelegramBotToken", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).TelegramBotToken, false, true);
            }
            else
            {
                __tmp_2 = __default_2;
            }

            // Holds the source for position 2 of the tuple.
            global::System.IObservable<string> __p2 = __tmp_2;
            // Position 3 is DarkTheme. It uses the same pattern, with its own default observable
            // and plugin lookup.
            global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool> __default_3 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "DarkTheme", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).DarkTheme, true);
            global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty? __checker_3 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel), "DarkTheme", 5, false);
            global::System.IObservable<bool> __tmp_3;
            // If a plugin is registered for DarkTheme, it wins here. Otherwise __default_3 is
            // used.
            if (__checker_3 != null)
            {
                __tmp_3 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(__checker_3, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, bool>>)(__e =>
                                __e.DarkTheme)).Body, "DarkTheme", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).DarkTheme, false, true);
            }
            else
            {
                __tmp_3 = __default_3;
            }

            // Holds the source for position 3 of the tuple.
            global::System.IObservable<bool> __p3 = __tmp_3;
            // Position 4 is PrivacyMode. Its getter, like the others, casts the object back to
            // SettingsViewModel on every read.
            global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool> __default_4 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "PrivacyMode", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).PrivacyMode, true);
            global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty? __checker_4 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel), "PrivacyMode", 5, false);
            global::System.IObservable<bool> __tmp_4;
            if (__checker_4 != null)
            {
                // The plugin receives both the expression body and the getter. The default
                // PropertyObservable receives only the name and the getter.
                __tmp_4 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(__checker_4, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, bool>>)(__e =>
                                __e.PrivacyMode)).Body, "PrivacyMode", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).PrivacyMode, false, true);
            }
            else
            {
                __tmp_4 = __default_4;
            }

            // Holds the source for position 4 of the tuple.
            global::System.IObservable<bool> __p4 = __tmp_4;
            // Position 5 is SelectedUserCurrency, the second string-valued property in the tuple.
            global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string> __default_5 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>((global::System.ComponentModel.INotifyPropertyChanged)obj, "SelectedUserCurrency", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).SelectedUserCurrency, true);
            global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty? __checker_5 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel), "SelectedUserCurrency", 5, false);
            global::System.IObservable<string> __tmp_5;
            if (__checker_5 != null)
            {
                // A string expression body and getter are built for the plugin path, in the same
                // way as for TelegramBotToken.
                __tmp_5 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<string>(__checker_5, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, string>>)(__e =>
                                __e.SelectedUserCurrency)).Body, "SelectedUserCurrency", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).SelectedUserCurrency, false, true);
            }
            else
            {
                __tmp_5 = __default_5;
            }

            // Holds the source for position 5 of the tuple.
            global::System.IObservable<string> __p5 = __tmp_5;
            // Position 6 is IsSimpleQuickTradingView.
            global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool> __default_6 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "IsSimpleQuickTradingView", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).IsSimpleQuickTradingView, true);
            global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty? __checker_6 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel), "IsSimpleQuickTradingView", 5, false);
            global::System.IObservable<bool> __tmp_6;
            if (__checker_6 != null)
            {
                // The plugin path for IsSimpleQuickTradingView is built with the same trailing
                // false and true flags as every other PluginPropertyObservable here.
                __tmp_6 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(__checker_6, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, bool>>)(__e =>
                                __e.IsSimpleQuickTradingView)).Body, "IsSimpleQuickTradingView", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).IsSimpleQuickTradingView, false, true);
            }
            else
            {
                __tmp_6 = __default_6;
            }

            // Holds the source for position 6 of the tuple.
            global::System.IObservable<bool> __p6 = __tmp_6;
            // Position 7 is TelegramPrivacyMode, the last property in the tuple.
            global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool> __default_7 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "TelegramPrivacyMode", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).TelegramPrivacyMode, true);
            global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty? __checker_7 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel), "TelegramPrivacyMode", 5, false);
            global::System.IObservable<bool> __tmp_7;
            if (__checker_7 != null)
            {
                // The plugin path is chosen only when a higher-affinity plugin was found for
                // TelegramPrivacyMode.
                __tmp_7 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(__checker_7, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel, bool>>)(__e =>
                                __e.TelegramPrivacyMode)).Body, "TelegramPrivacyMode", __o => ((global::MITEVEX.ViewModels.ViewModels.Settings.SettingsViewModel)__o).TelegramPrivacyMode, false, true);
            }
            else
            {
                __tmp_7 = __default_7;
            }

            // Holds the source for position 7 of the tuple.
            global::System.IObservable<bool> __p7 = __tmp_7;
            // The selector copies p1 through p7 into PropertyValues in the same order as the
            // sources. With CombineLatest semantics, nothing is emitted until all seven sources
            // have produced a value. For example, suppose the current values are (true, "t",
            // false, false, "USD", true, false) and DarkTheme changes to true. Only position 3
            // changes, and the next tuple is (true, "t", true, false, "USD", true, false).
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest<bool, string, bool, bool, string, bool, bool, global::ReactiveUI.Binding.Reactive.PropertyValues<bool, string, bool, bool, string, bool, bool>>(__p1, __p2, __p3, __p4, __p5, __p6, __p7, (p1, p2, p3, p4, p5, p6, p7) => new PropertyValues<bool, string, bool, bool, string, bool, bool>(p1, p2, p3, p4, p5, p6, p7));
        }

        /// <summary>
        /// A single-property variant for ShellViewModel that yields a plain bool stream, not a
        /// tuple. As with the other interceptors, property1 and the caller details are not read.
        /// </summary>
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFD1E97D560C1E(
            this global::MITEVEX.ViewModels.ViewModels.ShellViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.ShellViewModel, bool>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            {
                // Only objectToMonitor is passed on. IsUserSignedIn is fixed in the helper.
                return global::ReactiveUI.Binding.Generated.Interceptors.__ReactiveUIGeneratedBindings.__WhenAnyValue_7FFFD1E97D560C1E(objectToMonitor);
            }
        }

        /// <summary>
        /// Builds the IsUserSignedIn stream in one call. Unlike the multi-property helpers, it does
        /// not run an explicit affinity check here.
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_7FFFD1E97D560C1E(global::MITEVEX.ViewModels.ViewModels.ShellViewModel obj)
        {
            // Choose receives everything either path needs: the object, the expression body for
            // the plugin path, the property name, the same false and 5 arguments as the explicit
            // lookups, a getter, and a ready PropertyObservable as the fallback. The selection
            // between them is left to PluginObservationSource.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.ShellViewModel, bool>>)(__e => __e.IsUserSignedIn)).Body, "IsUserSignedIn", false, 5, __o => ((global::MITEVEX.ViewModels.ViewModels.ShellViewModel)__o).IsUserSignedIn, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "IsUserSignedIn", __o => ((global::MITEVEX.ViewModels.ViewModels.ShellViewModel)__o).IsUserSignedIn, true));
        }

        /// <summary>
        /// A single-bool variant for PremiumButtonViewModel that observes IsGuestOrTrial.
        /// </summary>
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFDECEB19B16B5(
            this global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel, bool>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            {
                // The PremiumButtonViewModel instance is forwarded unchanged, and the property
                // list is ignored.
                return global::ReactiveUI.Binding.Generated.Interceptors.__ReactiveUIGeneratedBindings.__WhenAnyValue_7FFFDECEB19B16B5(objectToMonitor);
            }
        }

        /// <summary>
        /// Yields a bool stream for IsGuestOrTrial.
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_7FFFDECEB19B16B5(global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel obj)
        {
            // Uses the same Choose pattern as IsUserSignedIn. The fallback PropertyObservable
            // requires PremiumButtonViewModel to implement INotifyPropertyChanged, as the explicit
            // cast shows.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel, bool>>)(__e => __e.IsGuestOrTrial)).Body, "IsGuestOrTrial", false, 5, __o => ((global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel)__o).IsGuestOrTrial, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "IsGuestOrTrial", __o => ((global::MITEVEX.ViewModels.ViewModels.PremiumButton.PremiumButtonViewModel)__o).IsGuestOrTrial, true));
        }

        /// <summary>
        /// This is the first of three single-bool interceptors on BosSocketDetailViewModel. They
        /// have identical signatures and differ only in their suffix. Each suffix binds the method
        /// to its own helper, and so to one property: ReconnectOnFailure.
        /// </summary>
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_00002D990850BB17(
            this global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel, bool>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            {
                // Forwards to the ReconnectOnFailure helper.
                return global::ReactiveUI.Binding.Generated.Interceptors.__ReactiveUIGeneratedBindings.__WhenAnyValue_00002D990850BB17(objectToMonitor);
            }
        }

        /// <summary>
        /// This second interceptor on the same type is bound through its suffix to
        /// DelayMessagesToBuildUpQueue.
        /// </summary>
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_00002D986A86F55B(
            this global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel, bool>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            {
                // Forwards to the DelayMessagesToBuildUpQueue helper.
                return global::ReactiveUI.Binding.Generated.Interceptors.__ReactiveUIGeneratedBindings.__WhenAnyValue_00002D986A86F55B(objectToMonitor);
            }
        }

        /// <summary>
        /// This third interceptor on the same type is bound through its suffix to
        /// ShowMessagesInLog.
        /// </summary>
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_00002D98D025E7B5(
            this global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel, bool>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            {
                // Forwards to the ShowMessagesInLog helper.
                return global::ReactiveUI.Binding.Generated.Interceptors.__ReactiveUIGeneratedBindings.__WhenAnyValue_00002D98D025E7B5(objectToMonitor);
            }
        }

        /// <summary>
        /// Observes ReconnectOnFailure, choosing between a plugin source and the PropertyObservable
        /// fallback.
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_00002D990850BB17(global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel obj)
        {
            // Each BosSocketDetailViewModel helper builds its own Choose call. Three subscriptions
            // therefore create three independent observations, even on the same object.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel, bool>>)(__e => __e.ReconnectOnFailure)).Body, "ReconnectOnFailure", false, 5, __o => ((global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel)__o).ReconnectOnFailure, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "ReconnectOnFailure", __o => ((global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel)__o).ReconnectOnFailure, true));
        }

        /// <summary>
        /// Observes DelayMessagesToBuildUpQueue.
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_00002D986A86F55B(global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel obj)
        {
            // Uses the same arguments as the other single-property helpers, apart from the
            // property name, the expression and the getter.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel, bool>>)(__e => __e.DelayMessagesToBuildUpQueue)).Body, "DelayMessagesToBuildUpQueue", false, 5, __o => ((global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel)__o).DelayMessagesToBuildUpQueue, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "DelayMessagesToBuildUpQueue", __o => ((global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel)__o).DelayMessagesToBuildUpQueue, true));
        }

        /// <summary>
        /// Observes ShowMessagesInLog.
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_00002D98D025E7B5(global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel obj)
        {
            // The fallback's getter casts the object back to BosSocketDetailViewModel on every
            // read.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel, bool>>)(__e => __e.ShowMessagesInLog)).Body, "ShowMessagesInLog", false, 5, __o => ((global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel)__o).ShowMessagesInLog, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>((global::System.ComponentModel.INotifyPropertyChanged)obj, "ShowMessagesInLog", __o => ((global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel)__o).ShowMessagesInLog, true));
        }

        /// <summary>
        /// A two-int variant for BosSocketDetailViewModel. It yields PropertyValues&lt;int, int&gt;
        /// whose first position is SubscriptionsSentCount and whose second position is
        /// UnSubscriptionsSentCount.
        /// </summary>
        internal static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<int, int>> __Intercept_WhenAnyValue_00002D98EB473DD1(
            this global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel, int>> property1,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel, int>> property2,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")] string property2Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            {
                // The object is the only input used. Swapping property1 and property2 at the call
                // site does not swap the tuple positions.
                return global::ReactiveUI.Binding.Generated.Interceptors.__ReactiveUIGeneratedBindings.__WhenAnyValue_00002D98EB473DD1(objectToMonitor);
            }
        }

        /// <summary>
        /// This is the two-property form of the seven-property pattern: one default, lookup and
        /// choose sequence per property, then CombineLatest.
        /// </summary>
        private static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<int, int>> __WhenAnyValue_00002D98EB473DD1(global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel obj)
        {
            // The default source for position 1 is SubscriptionsSentCount, an int.
            global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<int> __default_1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<int>((global::System.ComponentModel.INotifyPropertyChanged)obj, "SubscriptionsSentCount", __o => ((global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel)__o).SubscriptionsSentCount, true);
            // The plugin lookup for SubscriptionsSentCount uses the same 5 and false arguments as
            // every other lookup.
            global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty? __checker_1 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel), "SubscriptionsSentCount", 5, false);
            global::System.IObservable<int> __tmp_1;
            if (__checker_1 != null)
            {
                // The int-typed expression body and getter are built for the plugin path.
                __tmp_1 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<int>(__checker_1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel, int>>)(__e =>
                                __e.SubscriptionsSentCount)).Body, "SubscriptionsSentCount", __o => ((global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel)__o).SubscriptionsSentCount, false, true);
            }
            else
            {
                // No plugin applies, so the PropertyObservable fallback is used.
                __tmp_1 = __default_1;
            }

            global::System.IObservable<int> __p1 = __tmp_1;
            // The default source for position 2 is UnSubscriptionsSentCount.
            global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<int> __default_2 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<int>((global::System.ComponentModel.INotifyPropertyChanged)obj, "UnSubscriptionsSentCount", __o => ((global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel)__o).UnSubscriptionsSentCount, true);
            // This lookup is independent of the SubscriptionsSentCount one.
            global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty? __checker_2 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel), "UnSubscriptionsSentCount", 5, false);
            global::System.IObservable<int> __tmp_2;
            if (__checker_2 != null)
            {
                // The plugin path for UnSubscriptionsSentCount.
                __tmp_2 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<int>(__checker_2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel, int>>)(__e =>
                                __e.UnSubscriptionsSentCount)).Body, "UnSubscriptionsSentCount", __o => ((global::MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketDetailViewModel)__o).UnSubscriptionsSentCount, false, true);
            }
            else
            {
                // The fallback path for UnSubscriptionsSentCount.
                __tmp_2 = __default_2;
            }

            global::System.IObservable<int> __p2 = __tmp_2;
            // Each emission pairs the latest values of both counters. For example, if the counts
            // are (4, 1) and SubscriptionsSentCount becomes 5, the next value is (5, 1).
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest<int, int, global::ReactiveUI.Binding.Reactive.PropertyValues<int, int>>(__p1, __p2, (p1, p2) => new PropertyValues<int, int>(p1, p2));
        }

        /// <summary>
        /// A string-valued variant for TaskManagerDashboardViewModel that observes Title.
        /// </summary>
        internal static global::System.IObservable<string> __Intercept_WhenAnyValue_7FFFC99E373ECB40(
            this global::MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerDashboardViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerDashboardViewModel, string>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            {
                // Forwards the dashboard instance. The Title property is fixed in the helper.
                return global::ReactiveUI.Binding.Generated.Interceptors.__ReactiveUIGeneratedBindings.__WhenAnyValue_7FFFC99E373ECB40(objectToMonitor);
            }
        }

        /// <summary>
        /// Observes Title, which both the expression and the getters reach through DockableBase.
        /// </summary>
        private static global::System.IObservable<string> __WhenAnyValue_7FFFC99E373ECB40(global::MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerDashboardViewModel obj)
        {
            // The expression is typed against DockableBase, so its Body is a member access on that
            // base type. The fallback getter first casts the object to
            // TaskManagerDashboardViewModel and then widens it to DockableBase. An object of any
            // other type fails the first cast.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<string>((object)obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.Core.ViewModels.ViewModels.Docking.DockableBase, string>>)(__e => __e.Title)).Body, "Title", false, 5, __o => ((global::MITEVEX.Core.ViewModels.ViewModels.Docking.DockableBase)__o).Title, new ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>((global::System.ComponentModel.INotifyPropertyChanged)obj, "Title", __o => ((global::MITEVEX.Core.ViewModels.ViewModels.Docking.DockableBase)(global::MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerDashboardViewModel)__o).Title, true));
        }

        /// <summary>
        /// A variant for TaskManagerMonitorViewModel. Its single expression selects a
        /// TaskManagerMonitorItemViewModel, and it returns a stream of that item type rather than a
        /// primitive.
        /// </summary>
        internal static global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerMonitorItemViewModel> __Intercept_WhenAnyValue_0000308EC6E11F34(
            this global::MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerMonitorViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerMonitorViewModel, global::MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerMonitorItemViewModel>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            {
                // Only objectToMonitor reaches the helper with the matching suffix. The selected
                // property is fixed there, not taken from property1.
                return global::ReactiveUI.Binding.Generated.Interceptors.__ReactiveUIGeneratedBindings.__WhenAnyValue_0000308EC6E11F34(objectToMonitor);
            }
        }
    }
}
