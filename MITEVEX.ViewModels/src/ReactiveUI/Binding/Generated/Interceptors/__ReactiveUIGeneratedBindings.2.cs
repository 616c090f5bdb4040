/*
 * Builds change observables over properties of the login, account-creation, terms-agreement,
 * authenticator-setup and email-verification view models. Each __Intercept_ method is an extension
 * method on the monitored view model. It ignores its expression and caller-information arguments
 * and forwards only the object to the __WhenAnyValue_ builder with the same suffix. Builders for
 * several properties ask ObservationAffinityChecker for a plugin per property, fall back to a
 * PropertyObservable when none is returned, and merge the chains with CombineLatest into a
 * PropertyValues record. Builders for one property hand the expression, name, default observable
 * and the same settings to PluginObservationSource.Choose instead. These methods keep no state of
 * their own, so every call builds new observables.
 */
#nullable disable
namespace ReactiveUI.Binding.Generated.Interceptors
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq.Expressions;
    using System.Runtime.CompilerServices;
    using ReactiveUI.Binding;
    using ReactiveUI.Binding.Fallback;
    using ReactiveUI.Binding.Observables;
    using ReactiveUI.Binding.ReactiveObjects;
    using ReactiveUI.Primitives;
    using ReactiveUI.Primitives.Advanced;

    static partial class __ReactiveUIGeneratedBindings
    {
        /// <summary>
        /// Produces one PropertyValues whenever the LoginData object's Components, HasLoggedIn,
        /// IsLoggingIn, IsLoginLockedOut, IsPasswordRequired or IsPasswordValid changes. Each of
        /// the six values is reached through a two-step chain: first LoginViewModel.LoginData, then
        /// the property on that LoginData object. The six chains are built one after another in
        /// identical blocks and then combined in the order listed.
        /// </summary>
        static IObservable<PropertyValues<global::MITEVEX.WebService.Models.DeviceComponents, bool, bool, bool, bool, bool>> __WhenAnyValue_0000240A02CA1844(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel obj)
        {
            // Reused as a scratch variable: each later block overwrites it with a new LoginData
            // observable before its own plugin check.
            IObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel> defaultObservable;
            // Created before the plugin lookup, so it exists even when a plugin is found. In that
            // case it is never subscribed here.
            defaultObservable = new PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel >(
                obj,
                nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel.LoginData),
                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel)__o).LoginData,
                beforeChange: false);
            // The result is either a plugin or null, and only that decides which branch follows.
            // The literal 5 is passed unchanged, and every lookup and Choose call in this file
            // passes the same 5.
            var fallbackObservationSource = ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel), "LoginData", 5);

            // Holds the Components chain under the variable name as written. It is the first
            // argument to CombineLatest and becomes p1 of the result.
            IObservable<global::MITEVEX.WebService.Models.DeviceComponents> IComponentsPublisherObservable;
            {
                {
                    // Scoped to this inner block, so each chain can declare its own observable
                    // variable with the same name.
                    IObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel> observable;
                    // A non-null plugin wins over the default property observable for the outer
                    // LoginData step.
                    if (fallbackObservationSource is not null)
                    {
                        // Gives the plugin the body of the lambda __e => __e.LoginData, the
                        // property name, and a getter that casts the untyped object back to
                        // LoginViewModel. It also passes beforeChanged false and anyCasing true.
                        observable = new PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel>(
                            fallbackObservationSource,
                            obj,
                            ((Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel, global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel >>)(__e => __e.LoginData)).Body,
                            "LoginData",
                            __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel)__o).LoginData,
                            beforeChanged: false
                        , anyCasing: true);
                    }
                    else
                    {
                        // No plugin was found, so the LoginData step uses the PropertyObservable
                        // built just above.
                        observable = defaultObservable;
                    }

                    // For each LoginData value, SwitchMapSignal subscribes to a PropertyObservable
                    // of that object's Components. DistinctUntilChanged then drops a value equal
                    // to the one before it. For example, the inner values c1, c1, c2 reach
                    // CombineLatest as c1, c2. Only the outer LoginData step can use a plugin; the
                    // inner Components step always uses a plain PropertyObservable.
                    IComponentsPublisherObservable = global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<global::MITEVEX.WebService.Models.DeviceComponents>(
                        new SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, global::MITEVEX.WebService.Models.DeviceComponents>(
                            observable,
                            __x => new PropertyObservable<global::MITEVEX.WebService.Models.DeviceComponents>(
                                __x,
                                nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel.Components),
                                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).Components,
                                beforeChange: false)));
                };
            }

            // Second chain, with the same two-step shape as Components, ending at the bool
            // HasLoggedIn.
            IObservable<bool>? hasLoggedInObservable;
            {
                // A new default LoginData observable is built here rather than reusing the first
                // one, so this chain gets its own outer source instance.
                defaultObservable = new PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel >(
                    obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel.LoginData),
                    __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel)__o).LoginData,
                    beforeChange: false);
                // The lookup is repeated for every chain, although the type, name and 5 are the
                // same each time.
                fallbackObservationSource = ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel), "LoginData", 5);

                {
                    // Fresh local for this chain's LoginData step; the one from the Components
                    // block is out of scope.
                    IObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel> observable;
                    // Same choice as in the first chain: a plugin when the lookup returned one,
                    // otherwise the default.
                    if (fallbackObservationSource is not null)
                    {
                        // Same arguments as the Components chain's plugin observable, again
                        // targeting LoginViewModel.LoginData.
                        observable = new PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel>(
                            fallbackObservationSource,
                            obj,
                            ((Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel, global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel >>)(__e => __e.LoginData)).Body,
                            "LoginData",
                            __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel)__o).LoginData,
                            beforeChanged: false
                        , anyCasing: true);
                    }
                    else
                    {
                        // Fallback to the PropertyObservable rebuilt at the top of this block.
                        observable = defaultObservable;
                    }

                    // The inner step reads HasLoggedIn from whichever LoginData object the outer
                    // step last produced. Repeated equal flags are dropped, so true, true, false
                    // becomes true, false.
                    hasLoggedInObservable = global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<bool>(
                        new SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, bool>(
                            observable,
                            __x => new PropertyObservable<bool>(
                                __x,
                                nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel.HasLoggedIn),
                                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).HasLoggedIn,
                                beforeChange: false)));
                };
            }

            // Third chain, ending at IsLoggingIn; it becomes p3 of the combined result.
            IObservable<bool>? isLoggingInObservable;
            {
                // This rebuilds the outer LoginData observable for the IsLoggingIn chain.
                defaultObservable = new PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel >(
                    obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel.LoginData),
                    __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel)__o).LoginData,
                    beforeChange: false);
                // Third plugin lookup for LoginViewModel.LoginData with the same arguments.
                fallbackObservationSource = ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel), "LoginData", 5);

                {
                    // Block-local variable for the IsLoggingIn chain's outer step.
                    IObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel> observable;
                    // The choice between plugin and default is made again, independently of the
                    // earlier chains.
                    if (fallbackObservationSource is not null)
                    {
                        // Plugin-backed LoginData observable for this chain, built the same way as
                        // before.
                        observable = new PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel>(
                            fallbackObservationSource,
                            obj,
                            ((Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel, global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel >>)(__e => __e.LoginData)).Body,
                            "LoginData",
                            __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel)__o).LoginData,
                            beforeChanged: false
                        , anyCasing: true);
                    }
                    else
                    {
                        // This chain keeps the default observable when no plugin applies.
                        observable = defaultObservable;
                    }

                    // IsLoggingIn values pass through the switch and then DistinctUntilChanged, so
                    // only changes reach CombineLatest.
                    isLoggingInObservable = global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<bool>(
                        new SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, bool>(
                            observable,
                            __x => new PropertyObservable<bool>(
                                __x,
                                nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel.IsLoggingIn),
                                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).IsLoggingIn,
                                beforeChange: false)));
                };
            }

            // Fourth chain, ending at IsLoginLockedOut; it becomes p4.
            IObservable<bool>? isLoginLockedOutObservable;
            {
                // A new outer LoginData observable, separate from the three built so far.
                defaultObservable = new PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel >(
                    obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel.LoginData),
                    __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel)__o).LoginData,
                    beforeChange: false);
                // The lookup again depends only on LoginViewModel, "LoginData" and 5.
                fallbackObservationSource = ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel), "LoginData", 5);

                {
                    // Local for the IsLoginLockedOut chain's outer step.
                    IObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel> observable;
                    // The same plugin-or-default decision, made for the fourth time.
                    if (fallbackObservationSource is not null)
                    {
                        // The plugin path gets the same expression body, name and getter as the
                        // other chains.
                        observable = new PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel>(
                            fallbackObservationSource,
                            obj,
                            ((Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel, global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel >>)(__e => __e.LoginData)).Body,
                            "LoginData",
                            __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel)__o).LoginData,
                            beforeChanged: false
                        , anyCasing: true);
                    }
                    else
                    {
                        // The default path reuses this block's freshly built observable.
                        observable = defaultObservable;
                    }

                    // The inner PropertyObservable reads IsLoginLockedOut from the current
                    // LoginData. For example, false, false, true reaches the combiner as false,
                    // true.
                    isLoginLockedOutObservable = global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<bool>(
                        new SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, bool>(
                            observable,
                            __x => new PropertyObservable<bool>(
                                __x,
                                nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel.IsLoginLockedOut),
                                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).IsLoginLockedOut,
                                beforeChange: false)));
                };
            }

            // Fifth chain, ending at IsPasswordRequired; it becomes p5.
            IObservable<bool>? isPasswordRequiredObservable;
            {
                // This rebuilds the outer source for the IsPasswordRequired chain.
                defaultObservable = new PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel >(
                    obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel.LoginData),
                    __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel)__o).LoginData,
                    beforeChange: false);
                // Fifth identical plugin lookup.
                fallbackObservationSource = ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel), "LoginData", 5);

                {
                    // Local holding this chain's LoginData observable.
                    IObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel> observable;
                    // The plugin wins when present; otherwise the default below is used.
                    if (fallbackObservationSource is not null)
                    {
                        // Plugin observable for LoginData with anyCasing true, as in the other
                        // chains.
                        observable = new PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel>(
                            fallbackObservationSource,
                            obj,
                            ((Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel, global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel >>)(__e => __e.LoginData)).Body,
                            "LoginData",
                            __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel)__o).LoginData,
                            beforeChanged: false
                        , anyCasing: true);
                    }
                    else
                    {
                        // No plugin, so the PropertyObservable from this block is used.
                        observable = defaultObservable;
                    }

                    // IsPasswordRequired is read through the current LoginData. Consecutive
                    // duplicates are removed before combining.
                    isPasswordRequiredObservable = global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<bool>(
                        new SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, bool>(
                            observable,
                            __x => new PropertyObservable<bool>(
                                __x,
                                nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel.IsPasswordRequired),
                                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).IsPasswordRequired,
                                beforeChange: false)));
                };
            }

            // Sixth and last chain, ending at IsPasswordValid; it becomes p6.
            IObservable<bool>? isPasswordValidObservable;
            {
                // The last rebuild of the outer LoginData observable.
                defaultObservable = new PropertyObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel >(
                    obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel.LoginData),
                    __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel)__o).LoginData,
                    beforeChange: false);
                // Last plugin lookup, with the same arguments as the five before it.
                fallbackObservationSource = ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel), "LoginData", 5);

                {
                    // Local for the IsPasswordValid chain's outer step.
                    IObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel> observable;
                    // The plugin-or-default choice for the final chain.
                    if (fallbackObservationSource is not null)
                    {
                        // Plugin-backed LoginData observable for IsPasswordValid.
                        observable = new PluginPropertyObservable<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel>(
                            fallbackObservationSource,
                            obj,
                            ((Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel, global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel >>)(__e => __e.LoginData)).Body,
                            "LoginData",
                            __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel)__o).LoginData,
                            beforeChanged: false
                        , anyCasing: true);
                    }
                    else
                    {
                        // Default LoginData observable when no plugin was returned.
                        observable = defaultObservable;
                    }

                    isPasswordValidObservable = global::ReactiveUI.Primitives.Reactive.LinqExtensions.DistinctUntilChanged<bool>(
                        new SwitchMapSignal<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, bool>(
                            observable,
                            __x => new PropertyObservable<bool>(
                                __x,
                                nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel.IsPasswordValid),
                                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).IsPasswordValid,
                                beforeChange: false)));
                };
            }

            // CombineLatest emits nothing until all six chains have produced a value. After that,
            // it emits on each new value from any chain, using the latest value of the others. For
            // example, once all six have emitted, a change of IsLoggingIn from false to true
            // yields a new record in which only p3 differs. The argument order must match the
            // PropertyValues type parameters: Components, then the five flags.
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest(
                IComponentsPublisherObservable,
                hasLoggedInObservable,
                isLoggingInObservable,
                isLoginLockedOutObservable,
                isPasswordRequiredObservable,
                isPasswordValidObservable,
                (global::MITEVEX.WebService.Models.DeviceComponents p1, bool p2, bool p3, bool p4, bool p5, bool p6) => new PropertyValues<global::MITEVEX.WebService.Models.DeviceComponents, bool, bool, bool, bool, bool>(p1, p2, p3, p4, p5, p6));
        }

        /// <summary>
        /// The three expressions and the caller details are accepted but never read. Whatever
        /// lambdas the caller passes, the result always watches Email, Name and Surname, in that
        /// order.
        /// </summary>
        internal static IObservable<ReactiveUI.Binding.Reactive.PropertyValues<string, string, string>> __Intercept_WhenAnyValue_0000237D842FF12A(
            this global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel objectToMonitor,
            Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel, string>> property1, 
            Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel, string>> property2, 
            Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel, string>> property3,
            [CallerArgumentExpression(nameof(property1))]string property1Expression = "",
            [CallerArgumentExpression(nameof(property2))]string property2Expression = "",
            [CallerArgumentExpression(nameof(property3))]string property3Expression = "",
            [CallerFilePath]string callerFilePath = "",
            [CallerLineNumber]int callerLineNumber = 0
        )
        {
            // Only the view model is forwarded to the builder with the same suffix.
            return __WhenAnyValue_0000237D842FF12A(objectToMonitor);
        }
        /// <summary>
        /// Watches three string properties directly on CreateAccountViewModel, with no nested step
        /// and no DistinctUntilChanged. Every notification from a chain therefore reaches
        /// CombineLatest, even one that repeats the previous value.
        /// </summary>
        static IObservable<ReactiveUI.Binding.Reactive.PropertyValues<string, string, string>> __WhenAnyValue_0000237D842FF12A(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel obj)
        {
            // The default for Email is built with beforeChange true. The plugin branch below
            // passes beforeChanged false.
            IObservable<string> defaultObservable = new PropertyObservable<string>(
                obj,
                nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel.Email),
                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel)__o).Email,
                beforeChange: true);
            // A plugin lookup keyed by CreateAccountViewModel and "Email". A null result keeps the
            // default.
            var fallbackObservationSource = ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel), "Email", 5);

            // Final Email observable; it becomes p1 of the combined record.
            IObservable<string> email;
            {
                // Temporary for the plugin-or-default choice, scoped to this block.
                IObservable<string> observable;
                // A non-null plugin replaces the default for Email.
                if (fallbackObservationSource is not null)
                {
                    // The plugin receives the Email expression body and a getter that casts the
                    // object to CreateAccountViewModel.
                    observable = new PluginPropertyObservable<string>(
                        fallbackObservationSource,
                        obj,
                        ((Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel, string>>)(__e => __e.Email)).Body,
                        "Email",
                        __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel)__o).Email,
                        beforeChanged: false
                    , anyCasing: true);
                }
                else
                {
                    // No plugin, so the PropertyObservable built above is used for Email.
                    observable = defaultObservable;
                }

                // No extra operator is applied; the chosen observable is used as is.
                email = observable;
            };

            // The shared default variable is overwritten with a Name observable, again with
            // beforeChange true. Email has already captured its own instance, so it is unaffected.
            defaultObservable = new PropertyObservable<string>(
                obj,
                nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel.Name),
                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel)__o).Name,
                beforeChange: true);
            // The plugin lookup for Name runs independently of the Email result.
            fallbackObservationSource = ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel), "Name", 5);

            // Final Name observable; it becomes p2.
            IObservable<string> name;
            {
                // Local for the Name plugin-or-default choice.
                IObservable<string> observable;
                // A plugin for Name is used when the lookup returned one.
                if (fallbackObservationSource is not null)
                {
                    // Same plugin arguments as Email, with Name substituted.
                    observable = new PluginPropertyObservable<string>(
                        fallbackObservationSource,
                        obj,
                        ((Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel, string>>)(__e => __e.Name)).Body,
                        "Name",
                        __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel)__o).Name,
                        beforeChanged: false
                    , anyCasing: true);
                }
                else
                {
                    // Default Name observable when no plugin was found.
                    observable = defaultObservable;
                }

                // Name is taken as chosen, without filtering.
                name = observable;
            };

            // The default variable is reused a third time, now for Surname.
            defaultObservable = new PropertyObservable<string>(
                obj,
                nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel.Surname),
                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel)__o).Surname,
                beforeChange: true);
            // Third independent lookup, for Surname.
            fallbackObservationSource = ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel), "Surname", 5);

            // Final Surname observable; it becomes p3.
            IObservable<string> surname;
            {
                // Local for the Surname choice.
                IObservable<string> observable;
                // The plugin branch is used when a Surname plugin exists.
                if (fallbackObservationSource is not null)
                {
                    // Plugin observable for Surname, built with the same arguments as the other
                    // two.
                    observable = new PluginPropertyObservable<string>(
                        fallbackObservationSource,
                        obj,
                        ((Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel, string>>)(__e => __e.Surname)).Body,
                        "Surname",
                        __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.CreateAccountViewModel)__o).Surname,
                        beforeChanged: false
                    , anyCasing: true);
                }
                else
                {
                    // Fallback to the Surname PropertyObservable.
                    observable = defaultObservable;
                }

                // Surname is assigned without extra operators.
                surname = observable;
            };

            // Emits only after Email, Name and Surname have each produced a value. Then each new
            // value from any of them yields a new record. For example, with the latest values "a",
            // "b", "c", a Name change to "d" emits ("a", "d", "c").
            return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest(email, name, surname, (string p1, string p2, string p3) => new ReactiveUI.Binding.Reactive.PropertyValues<string, string, string>(p1, p2, p3));
        }

        /// <summary>
        /// Only the view model is used; the lambda and caller details are ignored, so the result
        /// always tracks TermsOfServiceAccepted.
        /// </summary>
        internal static IObservable<bool> __Intercept_WhenAnyValue_0000010DB4406CF8(
            this global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementRegistrationViewModel objectToMonitor,
            Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementRegistrationViewModel, bool>> property1, 
            [CallerArgumentExpression(nameof(property1))]string property1Expression = "",
            [CallerFilePath]string callerFilePath = "",
            [CallerLineNumber]int callerLineNumber = 0
        )
        {
            // Forwards to the builder with the matching suffix.
            return __WhenAnyValue_0000010DB4406CF8(objectToMonitor);
        }
        /// <summary>
        /// A single-property case, so no CombineLatest or DistinctUntilChanged is applied.
        /// </summary>
        static IObservable<bool> __WhenAnyValue_0000010DB4406CF8(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementRegistrationViewModel obj)
        {
            // The expression and getter passed to Choose are written against
            // EndUserServicesAgreementViewModel. The default observable reads the property through
            // EndUserServicesAgreementRegistrationViewModel. A rename on either type must be
            // carried into both places. The false and 5 are passed as given.
            return PluginObservationSource.Choose<bool>(
                obj,
                ((Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementViewModel, bool>>)(__e => __e.TermsOfServiceAccepted)).Body,
                "TermsOfServiceAccepted",
                false,
                5,
                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementViewModel)__o).TermsOfServiceAccepted,
                new PropertyObservable<bool>(
                    obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementRegistrationViewModel.TermsOfServiceAccepted),
                    __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementRegistrationViewModel)__o).TermsOfServiceAccepted,
                    beforeChange: true));
        }

        /// <summary>
        /// Ignores the expression and caller details and always tracks IsCodeValid on the monitored
        /// object.
        /// </summary>
        internal static IObservable<bool> __Intercept_WhenAnyValue_7FFFD7486E4A2127(
            this global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.SetupAuthenticatorRegistrationViewModel objectToMonitor,
            Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.SetupAuthenticatorRegistrationViewModel, bool>> property1, 
            [CallerArgumentExpression(nameof(property1))]string property1Expression = "",
            [CallerFilePath]string callerFilePath = "",
            [CallerLineNumber]int callerLineNumber = 0
        )
        {
            // Forwards to the builder with the same suffix.
            return __WhenAnyValue_7FFFD7486E4A2127(objectToMonitor);
        }
        /// <summary>
        /// A single-property observable for IsCodeValid, delegated entirely to Choose.
        /// </summary>
        static IObservable<bool> __WhenAnyValue_7FFFD7486E4A2127(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.SetupAuthenticatorRegistrationViewModel obj)
        {
            // The expression and getter are typed on SetupAuthenticatorViewModel, while the
            // default PropertyObservable reads through SetupAuthenticatorRegistrationViewModel.
            // Both must keep naming the same property.
            return PluginObservationSource.Choose<bool>(
                obj,
                ((Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupAuthenticatorViewModel, bool>>)(__e => __e.IsCodeValid)).Body,
                "IsCodeValid",
                false,
                5,
                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupAuthenticatorViewModel)__o).IsCodeValid,
                new PropertyObservable<bool>(
                    obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.SetupAuthenticatorRegistrationViewModel.IsCodeValid),
                    __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.SetupAuthenticatorRegistrationViewModel)__o).IsCodeValid,
                    beforeChange: true));
        }

        /// <summary>
        /// Ignores the expression and caller details and always tracks VerificationCode.
        /// </summary>
        internal static IObservable<string> __Intercept_WhenAnyValue_00000B339F1AF184(
            this global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.VerifyEmailViewModel objectToMonitor,
            Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.VerifyEmailViewModel, string>> property1, 
            [CallerArgumentExpression(nameof(property1))]string property1Expression = "",
            [CallerFilePath]string callerFilePath = "",
            [CallerLineNumber]int callerLineNumber = 0
        )
        {
            // Forwards the view model to the builder with the matching suffix.
            return __WhenAnyValue_00000B339F1AF184(objectToMonitor);
        }
        /// <summary>
        /// A single string property on VerifyEmailViewModel. Unlike the two bool cases above, the
        /// expression, the getter and the default all use the same type.
        /// </summary>
        static IObservable<string> __WhenAnyValue_00000B339F1AF184(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.VerifyEmailViewModel obj)
        {
            // The default PropertyObservable is built with beforeChange true and handed to Choose
            // together with the expression body, the name, false and 5.
            return PluginObservationSource.Choose<string>(
                obj,
                ((Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.VerifyEmailViewModel, string>>)(__e => __e.VerificationCode)).Body,
                "VerificationCode",
                false,
                5,
                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.VerifyEmailViewModel)__o).VerificationCode,
                new PropertyObservable<string>(
                    obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.VerifyEmailViewModel.VerificationCode),
                    __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.VerifyEmailViewModel)__o).VerificationCode,
                    beforeChange: true));
        }

        /// <summary>
        /// Ignores the expression and caller details and forwards to the RawOTPToken builder below.
        /// </summary>
        internal static IObservable<string> __Intercept_WhenAnyValue_7FFFD59220F43022(
            this global::MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupAuthenticatorViewModel objectToMonitor,
            Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupAuthenticatorViewModel, string>> property1, 
            [CallerArgumentExpression(nameof(property1))]string property1Expression = "",
            [CallerFilePath]string callerFilePath = "",
            [CallerLineNumber]int callerLineNumber = 0
        )
        {
            // The suffix links this method to the builder for RawOTPToken.
            return __WhenAnyValue_7FFFD59220F43022(objectToMonitor);
        }
        /// <summary>
        /// Same signature as the method above, but it forwards to a different builder suffix. Which
        /// property is observed depends only on which of the two is called.
        /// </summary>
        internal static IObservable<string> __Intercept_WhenAnyValue_7FFFD5924B07266C(
            this global::MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupAuthenticatorViewModel objectToMonitor,
            Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupAuthenticatorViewModel, string>> property1, 
            [CallerArgumentExpression(nameof(property1))]string property1Expression = "",
            [CallerFilePath]string callerFilePath = "",
            [CallerLineNumber]int callerLineNumber = 0
        )
        {
            // Forwards to the builder with the 7FFFD5924B07266C suffix.
            return __WhenAnyValue_7FFFD5924B07266C(objectToMonitor);
        }
        /// <summary>
        /// Watches RawOTPToken on SetupAuthenticatorViewModel through Choose, with a default
        /// PropertyObservable on the same type.
        /// </summary>
        static IObservable<string> __WhenAnyValue_7FFFD59220F43022(global::MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupAuthenticatorViewModel obj)
        {
            // The name string, the lambda and the nameof all refer to RawOTPToken. Renaming the
            // property means updating every one of them, because the "RawOTPToken" literal is not
            // checked by the compiler.
            return PluginObservationSource.Choose<string>(
                obj,
                ((Expression<Func<global::MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupAuthenticatorViewModel, string>>)(__e => __e.RawOTPToken)).Body,
                "RawOTPToken",
                false,
                5,
                __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupAuthenticatorViewModel)__o).RawOTPToken,
                new PropertyObservable<string>(
                    obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupAuthenticatorViewModel.RawOTPToken),
                    __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP.SetupAuthenticatorViewModel)__o).RawOTPToken,
                    beforeChange: true));
        }
    }
}
#nullable restore
