/*
 * Extension methods take a view model plus WhenAnyValue-style property expressions and caller
 * details, use only the view model, and pass it to private builders that observe fixed properties
 * of the HyperLiquid and Lighter key-field view models. Single-property builders pass the object,
 * the member expression, the property name and two getters to PluginObservationSource.Choose,
 * which picks the observation source. Multi-property builders do that pick inline for each
 * property: they always build a PropertyObservable, ask ObservationAffinityChecker for a plugin,
 * and use a PluginPropertyObservable instead when one is found. The per-property streams are
 * joined with CombineLatest into a PropertyValues value. These methods keep no fields of their
 * own, and each call builds new observables.
 */
namespace ReactiveUI.Binding.Generated.Interceptors
{
    internal static partial class __ReactiveUIGeneratedBindings
    {
        /// <summary>
        /// Builds a string stream for ApiKey on a HyperLiquidApiKeyFieldsViewModel. The expression
        /// and the plugin-side getter read ApiKey through ApiKeyFieldsViewModel, while the
        /// PropertyObservable getter casts to HyperLiquidApiKeyFieldsViewModel. Either cast throws
        /// InvalidCastException if the object handed to it is not of that type.
        /// </summary>
        private static global::System.IObservable<string> __WhenAnyValue_7FFFFB7FC155119D(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidApiKeyFieldsViewModel obj)
        {
            // Casting the lambda to Expression<Func<...>> makes C# build an expression tree
            // instead of a delegate, so .Body is the member access __e.ApiKey that Choose
            // receives. The literal "ApiKey", the expression and both getters name the property
            // separately, so a rename has to update all four.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel, string>>)(__e => __e.ApiKey)).Body, @"ApiKey", false, 5, __o =>
            {
                // The getter receives the observed object typed as object and reads the current
                // value after a cast.
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel)__o).ApiKey;
            }

            , new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, @"ApiKey", __o =>
            {
                // This PropertyObservable is built before Choose runs and is passed in as the
                // second option, so it exists whether or not Choose ends up using it.
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidApiKeyFieldsViewModel)__o).ApiKey;
            }

            , true));
        }

        /// <summary>
        /// Only objectToMonitor is used. The property1 expression, its captured source text, the
        /// caller file and the caller line are accepted so that the signature lines up with the
        /// WhenAnyValue call, but none of them is read. What is observed is fixed by the builder:
        /// DexSearchText, even if the lambda at the call site is changed.
        /// </summary>
        internal static global::System.IObservable<string> __Intercept_WhenAnyValue_00000840EC11F107(this global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidDexSelectionViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidDexSelectionViewModel, string>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // The single-property case makes no plugin lookup of its own here, because the builder
            // hands that decision to Choose.
            return __WhenAnyValue_00000840EC11F107(objectToMonitor);
        }

        /// <summary>
        /// Observes DexSearchText on a HyperLiquidDexSelectionViewModel. All three type references,
        /// the expression and both getters, use that same concrete type, so no base-type cast is
        /// involved.
        /// </summary>
        private static global::System.IObservable<string> __WhenAnyValue_00000840EC11F107(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidDexSelectionViewModel obj)
        {
            // Takes the same arguments, apart from the member, as the ApiKey builder above: the
            // expression body, the name string, false and 5.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidDexSelectionViewModel, string>>)(__e => __e.DexSearchText)).Body, @"DexSearchText", false, 5, __o =>
            {
                // This getter and the one in the fallback PropertyObservable read the same
                // property of the same type, so both paths yield identical values.
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidDexSelectionViewModel)__o).DexSearchText;
            }

            , new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, @"DexSearchText", __o =>
            {
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.HyperLiquidDexSelectionViewModel)__o).DexSearchText;
            }

            , true));
        }

        /// <summary>
        /// Three-value overload for LighterApiKeyFieldsViewModel. The three property expressions
        /// and their captured texts are ignored, so the observed members and their order come only
        /// from __WhenAnyValue_7FFFCD5FF349D94E.
        /// </summary>
        internal static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<string, string, string>> __Intercept_WhenAnyValue_7FFFCD5FF349D94E(this global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, string>> property1, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, string>> property2, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, string>> property3, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")] string property2Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property3")] string property3Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // The result type PropertyValues<string, string, string> has to match what the builder
            // returns, so the builder and this signature change together.
            return __WhenAnyValue_7FFFCD5FF349D94E(objectToMonitor);
        }

        /// <summary>
        /// This method and the next one have identical signatures but differ in hex suffix, and
        /// each forwards to its own builder. This one is tied to the L1Address/KeyIndex pair.
        /// </summary>
        internal static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<string, string>> __Intercept_WhenAnyValue_7FFFCD5F4EEAFA42(this global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, string>> property1, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, string>> property2, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")] string property2Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // The expressions are dropped here, so a call that passes other properties still gets
            // L1Address and KeyIndex.
            return __WhenAnyValue_7FFFCD5F4EEAFA42(objectToMonitor);
        }

        /// <summary>
        /// Same shape as the overload above, but forwards to the ApiKey/Passphrase builder.
        /// </summary>
        internal static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<string, string>> __Intercept_WhenAnyValue_7FFFCD5F5EDF9A33(this global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, string>> property1, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, string>> property2, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")] string property2Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // Only the object is forwarded, as with every interceptor in this class.
            return __WhenAnyValue_7FFFCD5F5EDF9A33(objectToMonitor);
        }

        /// <summary>
        /// Produces pairs of (L1Address, KeyIndex). Each property is resolved on its own, so one
        /// can go through a plugin while the other uses a plain PropertyObservable. Example: if the
        /// lookup returns null for L1Address but a plugin for KeyIndex, p1 comes from __vp10 and p2
        /// from a PluginPropertyObservable.
        /// </summary>
        private static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<string, string>> __WhenAnyValue_7FFFCD5F4EEAFA42(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel obj)
        {
            // The plain PropertyObservable is built first, before the plugin lookup, and is kept
            // only for the else branch.
            var __vp10 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, @"L1Address", __o =>
            {
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).L1Address;
            }

            , true);
            // A non-null result means a plugin is preferred for this type and property. The lookup
            // is keyed on LighterApiKeyFieldsViewModel and the literal name, with 5 and false
            // passed as they are in the other builders.
            var __vp0 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel), "L1Address", 5, false);
            // This variable is declared without a value. Both branches of the if assign it, which
            // satisfies C# definite assignment before __vp1 reads it.
            global::System.IObservable<string> __vp11;
            
            // A null result keeps the default PropertyObservable. A non-null result switches this
            // property to plugin-based observation.
            if (__vp0 is not null)
            {
                // Passes the plugin, the target, the expression body, the property name and a
                // getter, followed by false and true. The flags differ from the
                // PropertyObservable's single true.
                var __vp13 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<string>(__vp0, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, string>>)(__e => __e.L1Address)).Body, "L1Address", __o =>
                {
                    return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).L1Address;
                }

                , false, true);
                // The plugin observable becomes this property's source. __vp10 is left unchanged.
                __vp11 = __vp13;
            }
            else
            {
                // Without a plugin, the PropertyObservable built above is used unchanged.
                var __vp12 = __vp10;
                
                __vp11 = __vp12;
            }
            
            // __vp1 becomes the first CombineLatest source, so L1Address ends up in p1 and Item
            // slot one of the PropertyValues.
            var __vp1 = __vp11;
            // The second property, KeyIndex, goes through the same build, lookup and branch
            // sequence as L1Address, independently of what happened for the first.
            var __vp20 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, @"KeyIndex", __o =>
            {
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).KeyIndex;
            }

            , true);
            // This lookup is separate from the L1Address one, so a plugin found for one property
            // says nothing about the other.
            var __vp2 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel), "KeyIndex", 5, false);
            global::System.IObservable<string> __vp21;
            
            // A null result keeps __vp20 for KeyIndex.
            if (__vp2 is not null)
            {
                // The getter casts to LighterApiKeyFieldsViewModel, the same type used in the
                // lookup above.
                var __vp23 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<string>(__vp2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, string>>)(__e => __e.KeyIndex)).Body, "KeyIndex", __o =>
                {
                    return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).KeyIndex;
                }

                , false, true);
                __vp21 = __vp23;
            }
            else
            {
                var __vp22 = __vp20;
                
                __vp21 = __vp22;
            }
            
            // __vp3 feeds the second CombineLatest slot, so KeyIndex maps to p2.
            var __vp3 = __vp21;
            
            // Joins the two streams and wraps each (p1, p2) pair in a PropertyValues. Swapping
            // __vp1 and __vp3 here would swap which property appears in which slot for every
            // subscriber.
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest(__vp1, __vp3, (string p1, string p2) =>
            {
                // A new PropertyValues is created for every combined emission, and none is shared
                // between emissions.
                return new global::ReactiveUI.Binding.Reactive.PropertyValues<string, string>(p1, p2);
            }

            );
        }

        /// <summary>
        /// Produces pairs of (ApiKey, Passphrase) on a LighterApiKeyFieldsViewModel. The fallback
        /// getters cast to LighterApiKeyFieldsViewModel, while the plugin lookups, expressions and
        /// plugin getters use ApiKeyFieldsViewModel.
        /// </summary>
        private static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<string, string>> __WhenAnyValue_7FFFCD5F5EDF9A33(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel obj)
        {
            // Reads ApiKey through the Lighter type for the path that uses no plugin.
            var __vp10 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, @"ApiKey", __o =>
            {
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).ApiKey;
            }

            , true);
            // The lookup is keyed on ApiKeyFieldsViewModel rather than on the runtime type of obj.
            // The plugin choice for ApiKey therefore depends on what is registered for that type.
            var __vp0 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel), "ApiKey", 5, false);
            global::System.IObservable<string> __vp11;
            
            // The branching follows the same rule as in the L1Address builder: a plugin replaces
            // the PropertyObservable only when the lookup returns one.
            if (__vp0 is not null)
            {
                // The expression is typed against ApiKeyFieldsViewModel to match the lookup type,
                // and its Body is the member access passed to the plugin observable.
                var __vp13 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<string>(__vp0, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel, string>>)(__e => __e.ApiKey)).Body, "ApiKey", __o =>
                {
                    return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel)__o).ApiKey;
                }

                , false, true);
                __vp11 = __vp13;
            }
            else
            {
                var __vp12 = __vp10;
                
                __vp11 = __vp12;
            }
            
            // ApiKey ends up as p1.
            var __vp1 = __vp11;
            // Passphrase is the second source. It follows the same steps as ApiKey, with its own
            // lookup.
            var __vp20 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, @"Passphrase", __o =>
            {
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).Passphrase;
            }

            , true);
            // As with ApiKey, the Passphrase lookup uses ApiKeyFieldsViewModel.
            var __vp2 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel), "Passphrase", 5, false);
            global::System.IObservable<string> __vp21;
            
            if (__vp2 is not null)
            {
                // The plugin getter's cast to ApiKeyFieldsViewModel throws if the object handed to
                // it is not of that type.
                var __vp23 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<string>(__vp2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel, string>>)(__e => __e.Passphrase)).Body, "Passphrase", __o =>
                {
                    return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel)__o).Passphrase;
                }

                , false, true);
                __vp21 = __vp23;
            }
            else
            {
                var __vp22 = __vp20;
                
                __vp21 = __vp22;
            }
            
            // Passphrase ends up as p2.
            var __vp3 = __vp21;
            
            // The result pairs the latest ApiKey and Passphrase values, in that order.
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest(__vp1, __vp3, (string p1, string p2) =>
            {
                return new global::ReactiveUI.Binding.Reactive.PropertyValues<string, string>(p1, p2);
            }

            );
        }

        /// <summary>
        /// Produces triples of (ApiKey, ApiSecret, Passphrase). Each of the three properties gets
        /// its own PropertyObservable, its own lookup against ApiKeyFieldsViewModel and its own
        /// branch, so the sources can differ per slot.
        /// </summary>
        private static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<string, string, string>> __WhenAnyValue_7FFFCD5FF349D94E(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel obj)
        {
            // This is the fallback for ApiKey, read through the Lighter type.
            var __vp10 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, @"ApiKey", __o =>
            {
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).ApiKey;
            }

            , true);
            // The first of three lookups. All three here are keyed on ApiKeyFieldsViewModel.
            var __vp0 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel), "ApiKey", 5, false);
            global::System.IObservable<string> __vp11;
            
            if (__vp0 is not null)
            {
                // The member expression and the getter both target ApiKeyFieldsViewModel.
                var __vp13 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<string>(__vp0, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel, string>>)(__e => __e.ApiKey)).Body, "ApiKey", __o =>
                {
                    return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel)__o).ApiKey;
                }

                , false, true);
                __vp11 = __vp13;
            }
            else
            {
                var __vp12 = __vp10;
                
                __vp11 = __vp12;
            }
            
            var __vp1 = __vp11;
            // ApiSecret is the second property. Its fallback stream is built before its lookup, as
            // for the first.
            var __vp20 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, @"ApiSecret", __o =>
            {
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).ApiSecret;
            }

            , true);
            // The ApiSecret lookup is independent of the ApiKey result.
            var __vp2 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel), "ApiSecret", 5, false);
            global::System.IObservable<string> __vp21;
            
            if (__vp2 is not null)
            {
                // The plugin path for ApiSecret, with the same argument order and flags as the
                // other plugin observables.
                var __vp23 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<string>(__vp2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel, string>>)(__e => __e.ApiSecret)).Body, "ApiSecret", __o =>
                {
                    return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel)__o).ApiSecret;
                }

                , false, true);
                __vp21 = __vp23;
            }
            else
            {
                var __vp22 = __vp20;
                
                __vp21 = __vp22;
            }
            
            var __vp3 = __vp21;
            // Passphrase is the third property. Its stream is built the same way as the previous
            // two.
            var __vp30 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, @"Passphrase", __o =>
            {
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).Passphrase;
            }

            , true);
            // The third lookup. Its result decides only the p3 source.
            var __vp4 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel), "Passphrase", 5, false);
            global::System.IObservable<string> __vp31;
            
            if (__vp4 is not null)
            {
                // The plugin getter for Passphrase casts to ApiKeyFieldsViewModel.
                var __vp33 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<string>(__vp4, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel, string>>)(__e => __e.Passphrase)).Body, "Passphrase", __o =>
                {
                    return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.ApiKeyFieldsViewModel)__o).Passphrase;
                }

                , false, true);
                __vp31 = __vp33;
            }
            else
            {
                var __vp32 = __vp30;
                
                __vp31 = __vp32;
            }
            
            // __vp5 holds the Passphrase stream and is passed third to CombineLatest.
            var __vp5 = __vp31;
            
            // The three-source CombineLatest keeps the order ApiKey, ApiSecret, Passphrase as p1,
            // p2, p3 in the PropertyValues.
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest(__vp1, __vp3, __vp5, (string p1, string p2, string p3) =>
            {
                return new global::ReactiveUI.Binding.Reactive.PropertyValues<string, string, string>(p1, p2, p3);
            }

            );
        }

        /// <summary>
        /// Two-bool overload. Both expressions are ignored, and the pair observed is IsFormComplete
        /// and AreAccountDetailsResolved.
        /// </summary>
        internal static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<bool, bool>> __Intercept_WhenAnyValue_7FFFCD5F5D746E76(this global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, bool>> property1, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, bool>> property2, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")] string property2Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // As in the other interceptors, the caller file and line values go unused.
            return __WhenAnyValue_7FFFCD5F5D746E76(objectToMonitor);
        }

        /// <summary>
        /// Produces pairs of (IsFormComplete, AreAccountDetailsResolved) using bool-typed
        /// observables. Both lookups are keyed on LighterApiKeyFieldsViewModel.
        /// </summary>
        private static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<bool, bool>> __WhenAnyValue_7FFFCD5F5D746E76(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel obj)
        {
            // The generic argument is bool here, so the getter returns the property value as bool
            // without conversion.
            var __vp10 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, @"IsFormComplete", __o =>
            {
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).IsFormComplete;
            }

            , true);
            // The lookup for IsFormComplete uses the concrete Lighter type, unlike the
            // ApiKey-family lookups.
            var __vp0 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel), "IsFormComplete", 5, false);
            global::System.IObservable<bool> __vp11;
            
            if (__vp0 is not null)
            {
                // The plugin-based bool stream for IsFormComplete. Its getter and expression use
                // the same type as the lookup.
                var __vp13 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(__vp0, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, bool>>)(__e => __e.IsFormComplete)).Body, "IsFormComplete", __o =>
                {
                    return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).IsFormComplete;
                }

                , false, true);
                __vp11 = __vp13;
            }
            else
            {
                var __vp12 = __vp10;
                
                __vp11 = __vp12;
            }
            
            var __vp1 = __vp11;
            // AreAccountDetailsResolved is resolved separately and becomes p2.
            var __vp20 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, @"AreAccountDetailsResolved", __o =>
            {
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).AreAccountDetailsResolved;
            }

            , true);
            // The second lookup's result affects only the AreAccountDetailsResolved slot.
            var __vp2 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel), "AreAccountDetailsResolved", 5, false);
            global::System.IObservable<bool> __vp21;
            
            if (__vp2 is not null)
            {
                var __vp23 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<bool>(__vp2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, bool>>)(__e => __e.AreAccountDetailsResolved)).Body, "AreAccountDetailsResolved", __o =>
                {
                    return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).AreAccountDetailsResolved;
                }

                , false, true);
                __vp21 = __vp23;
            }
            else
            {
                var __vp22 = __vp20;
                
                __vp21 = __vp22;
            }
            
            var __vp3 = __vp21;
            
            // Combines the two bool streams in the order IsFormComplete,
            // AreAccountDetailsResolved.
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest(__vp1, __vp3, (bool p1, bool p2) =>
            {
                return new global::ReactiveUI.Binding.Reactive.PropertyValues<bool, bool>(p1, p2);
            }

            );
        }

        /// <summary>
        /// Single-bool overload, bound to CanPerformChecks through its builder. The property1
        /// expression is not read.
        /// </summary>
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFCD5F7CC09DB9(this global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // Forwards only the object.
            return __WhenAnyValue_7FFFCD5F7CC09DB9(objectToMonitor);
        }

        /// <summary>
        /// Has the same signature as the overload above but is bound to IsAccountTierSupported
        /// through a different builder.
        /// </summary>
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFCD5F682493CA(this global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // Only the view model is passed on.
            return __WhenAnyValue_7FFFCD5F682493CA(objectToMonitor);
        }

        /// <summary>
        /// Observes CanPerformChecks by letting Choose pick between the plugin route and the
        /// PropertyObservable passed as the last argument.
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_7FFFCD5F7CC09DB9(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel obj)
        {
            // The expression, the literal name and both getters all refer to CanPerformChecks on
            // LighterApiKeyFieldsViewModel.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, bool>>)(__e => __e.CanPerformChecks)).Body, @"CanPerformChecks", false, 5, __o =>
            {
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).CanPerformChecks;
            }

            , new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, @"CanPerformChecks", __o =>
            {
                // The fallback getter matches the Choose getter, so either route reads the same
                // value.
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).CanPerformChecks;
            }

            , true));
        }

        /// <summary>
        /// Observes IsAccountTierSupported in the same way as CanPerformChecks, using Choose with a
        /// prebuilt PropertyObservable.
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_7FFFCD5F682493CA(global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel obj)
        {
            // Uses the same false and 5 arguments as every other Choose call in this class.
            return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, bool>>)(__e => __e.IsAccountTierSupported)).Body, @"IsAccountTierSupported", false, 5, __o =>
            {
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).IsAccountTierSupported;
            }

            , new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, @"IsAccountTierSupported", __o =>
            {
                return ((global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel)__o).IsAccountTierSupported;
            }

            , true));
        }

        /// <summary>
        /// Single-string overload for LighterApiKeyFieldsViewModel. The observed property is fixed
        /// by its builder, not by the property1 expression.
        /// </summary>
        internal static global::System.IObservable<string> __Intercept_WhenAnyValue_7FFFCD5F7D3985EB(this global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields.LighterApiKeyFieldsViewModel, string>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // The caller details and expression text are dropped, and the call forwards to
            // __WhenAnyValue_7FFFCD5F7D3985EB with the object alone.
            return __WhenAnyValue_7FFFCD5F7D3985EB(objectToMonitor);
        }
    }
}
