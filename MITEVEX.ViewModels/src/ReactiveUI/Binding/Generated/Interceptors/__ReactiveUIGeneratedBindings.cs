/*
 * Replaces WhenAnyValue calls on several view models with typed observable builders that never
 * read the caller's lambda. Each internal __Intercept_ extension method takes the same arguments
 * as the call it stands for, including caller-info strings and a line number. It uses only
 * objectToMonitor, which it forwards to the private __WhenAnyValue_ builder with the same hex
 * suffix. Single-property builders give PluginObservationSource.Choose the member's expression
 * body, its name, a static getter and a ready PropertyObservable. The two-property builder makes
 * that choice inline for each property through ObservationAffinityChecker, then merges both
 * streams with CombineLatest.
 */
namespace ReactiveUI.Binding.Generated.Interceptors;
using System;
using System.Diagnostics.CodeAnalysis;

internal static partial class __ReactiveUIGeneratedBindings
{
    /// <summary>
    /// Builds the Stage stream of an AlgoInfoSmartTWAPViewModel. Choose receives the body of a
    /// fresh __e =&gt; __e.Stage expression, the name "Stage", false, 5, a static getter that casts
    /// the boxed object back to the view model, and a PropertyObservable on the same property.
    /// Because the getter lambdas are static they cannot capture obj, so the target must come
    /// through the __o argument.
    /// </summary>
    private static IObservable<global::MITEVEX.Models.UIModels.SmartTWAPInfoStage> __WhenAnyValue_7FFFEFE89A2868AD(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel obj) { return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::MITEVEX.Models.UIModels.SmartTWAPInfoStage>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel, global::MITEVEX.Models.UIModels.SmartTWAPInfoStage>>)(__e => __e.Stage)).Body, nameof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel.Stage), false, 5, static (object __o) => ((global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel)__o).Stage, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.Models.UIModels.SmartTWAPInfoStage>(obj, nameof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel.Stage), static __o => ((global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel)__o)
.Stage, true)); }

    /// <summary>
    /// Matches a two-lambda WhenAnyValue call yielding decimal and TimeSpan. property1, property2,
    /// both expression strings and the caller file and line are accepted but never read, so the
    /// result observes Deviation and TotalTimeSpan whatever lambdas the caller wrote.
    /// </summary>
    internal static IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<decimal, global::System.TimeSpan>> __Intercept_WhenAnyValue_7FFFEFE8DC2459B2(
        this global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel objectToMonitor,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel, decimal>> property1,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel, global::System.TimeSpan>> property2,
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property2))] string property2Expression = "",
        [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
        [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) 
    {
        // Only the target object reaches the builder, and a null objectToMonitor is passed on
        // without a check.
        return __WhenAnyValue_7FFFEFE8DC2459B2(objectToMonitor);
    }

    /// <summary>
    /// Settles one source per property, Deviation first and TotalTimeSpan second. That order fixes
    /// which slot of PropertyValues each value lands in.
    /// </summary>
    private static IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<decimal, global::System.TimeSpan>> __WhenAnyValue_7FFFEFE8DC2459B2(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel obj)
    {
        // The plain PropertyObservable is constructed before the plugin lookup, so it exists even
        // when a plugin is found, but it is read only in the else branch.
        var property1 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<decimal>(obj, nameof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel.Deviation), static __o => ((global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel)__o).Deviation, true);
        // The lookup is keyed on the declared type AlgoInfoSmartTWAPViewModel, not obj.GetType(),
        // so an instance of a derived type is checked as this type. The 5 and false match the
        // values Choose receives in the single-property builders. p1 is declared here unassigned,
        // and both branches below assign it.
        var pluginPropertyProvider_1 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel), nameof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel.Deviation), 5, false);IObservable<decimal> p1;
        // A non-null provider takes precedence; null falls through to the property observable
        // built above.
        if (pluginPropertyProvider_1 != null)
        {
            // The plugin observable gets the provider, the target, and the body of a freshly built
            // __e => __e.Deviation expression, not the caller's property1. It also gets the member
            // name and the same kind of static cast-and-read getter.
            var pluginObs_0 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<decimal>(pluginPropertyProvider_1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel, decimal>>)(__e => __e.Deviation)).Body, nameof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel.Deviation), static __o => ((global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel)__o)
.Deviation, false, true);
            p1 = pluginObs_0;
        }
        else
        {
            // No plugin claimed Deviation, so its changes come from the PropertyObservable.
            p1 = property1;
        }
        // Repeats the Deviation steps for TotalTimeSpan, with a separate lookup, so each property
        // can end up on a different kind of source.
        var property2 = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.TimeSpan>(obj, nameof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel.TotalTimeSpan), static __o => ((global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel)__o).TotalTimeSpan, true);
        // Same type, 5 and false as the Deviation lookup; only the member name differs. p2 is
        // declared here and assigned in both branches.
        var pluginPropertyProvider_2 = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel), nameof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel.TotalTimeSpan), 5, false);IObservable<global::System.TimeSpan> p2;
        if (pluginPropertyProvider_2 != null)
        {
            // Mirrors the Deviation plugin path, with a TimeSpan-typed expression body and getter.
            var pluginObs_1 = new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::System.TimeSpan>(pluginPropertyProvider_2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel, global::System.TimeSpan>>)(__e => __e.TotalTimeSpan)).Body, nameof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel.TotalTimeSpan), static __o => ((global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel)__o)
.TotalTimeSpan, false, true);
            p2 = pluginObs_1;
        }
        else
        {
            // Without a plugin, TotalTimeSpan is read through the PropertyObservable.
            p2 = property2;
        }
        // Pairs the latest value of each source into PropertyValues in the order Deviation,
        // TotalTimeSpan. For example, if TotalTimeSpan is 00:10:00 and Deviation then changes to
        // 0.5, the emitted pair is (0.5, 00:10:00). The lambda parameters reuse the names p1 and
        // p2 but hold values, not the observables.
        return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest(p1, p2, (p1, p2) => new global::ReactiveUI.Binding.Reactive.PropertyValues<decimal, global::System.TimeSpan>(p1, p2));
    }

    /// <summary>
    /// Single-lambda decimal form for AlgoInfoSmartTWAPViewModel. Its argument text and caller
    /// details are ignored, and the suffix alone decides that Deviation is observed.
    /// </summary>
    internal static IObservable<decimal> __Intercept_WhenAnyValue_7FFFEFE7EFC3E632(
        this global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel objectToMonitor,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel, decimal>> property1,
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
        [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) 
    {
        // Forwards to the Deviation builder with the matching suffix.
        return __WhenAnyValue_7FFFEFE7EFC3E632(objectToMonitor);
    }

    /// <summary>
    /// Passes Choose the same ingredients the two-property builder uses inline for Deviation: the
    /// expression body, the name, false, 5, a getter, and a PropertyObservable with true as its
    /// last argument.
    /// </summary>
    private static IObservable<decimal> __WhenAnyValue_7FFFEFE7EFC3E632(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel obj) { return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<decimal>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel, decimal>>)(__e => __e.Deviation)).Body, nameof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel.Deviation), false, 5, static (object __o) => ((global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel)__o).Deviation, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<decimal>(obj, nameof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel.Deviation), static __o => ((global::MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AlgoInfoSmartTWAPViewModel)__o)
.Deviation, true)); }

    /// <summary>
    /// Bool form for AlgoManagerTableHeaderViewModel. Only objectToMonitor is used; the lambda text
    /// and caller location are discarded.
    /// </summary>
    internal static IObservable<bool> __Intercept_WhenAnyValue_0000004B74232C83(
        this global::MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoManagerTableHeaderViewModel objectToMonitor,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoManagerTableHeaderViewModel, bool>> property1,
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
        [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) 
    {
        return __WhenAnyValue_0000004B74232C83(objectToMonitor);
    }

    /// <summary>
    /// Observes ShowArchived. The getter unboxes the target by casting __o, which throws if Choose
    /// ever hands it an object of another type.
    /// </summary>
    private static IObservable<bool> __WhenAnyValue_0000004B74232C83(global::MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoManagerTableHeaderViewModel obj) { return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoManagerTableHeaderViewModel, bool>>)(__e => __e.ShowArchived)).Body, nameof(global::MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoManagerTableHeaderViewModel.ShowArchived), false, 5, static (object __o) => ((global::MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoManagerTableHeaderViewModel)__o).ShowArchived, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, nameof(global::MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoManagerTableHeaderViewModel.ShowArchived), static __o => ((global::MITEVEX.ViewModels.ViewModels.Algos.TableHeader.AlgoManagerTableHeaderViewModel)__o)
.ShowArchived, true)); }

    /// <summary>
    /// String form for AlgoMetricsViewModel. Whatever property the caller named, the observed
    /// member is fixed by the builder this forwards to.
    /// </summary>
    internal static IObservable<string> __Intercept_WhenAnyValue_00001ABAA12B57E1(
        this global::MITEVEX.ViewModels.ViewModels.Algos.AlgoMetricsViewModel objectToMonitor,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Algos.AlgoMetricsViewModel, string>> property1,
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
        [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) 
    {
        return __WhenAnyValue_00001ABAA12B57E1(objectToMonitor);
    }

    /// <summary>
    /// Observes Notes through Choose, with a PropertyObservable on Notes as the ready alternative.
    /// </summary>
    private static IObservable<string> __WhenAnyValue_00001ABAA12B57E1(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoMetricsViewModel obj) { return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<string>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Algos.AlgoMetricsViewModel, string>>)(__e => __e.Notes)).Body, nameof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoMetricsViewModel.Notes), false, 5, static (object __o) => ((global::MITEVEX.ViewModels.ViewModels.Algos.AlgoMetricsViewModel)__o).Notes, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, nameof(global::MITEVEX.ViewModels.ViewModels.Algos.AlgoMetricsViewModel.Notes), static __o => ((global::MITEVEX.ViewModels.ViewModels.Algos.AlgoMetricsViewModel)__o)
.Notes, true)); }

    /// <summary>
    /// String form for IcebergParametersViewModel, extended on the derived view model type.
    /// </summary>
    internal static IObservable<string> __Intercept_WhenAnyValue_000014A1EF611409(
        this global::MITEVEX.ViewModels.ViewModels.Algos.Parameters.IcebergParametersViewModel objectToMonitor,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Algos.Parameters.IcebergParametersViewModel, string>> property1,
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
        [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) 
    {
        return __WhenAnyValue_000014A1EF611409(objectToMonitor);
    }

    /// <summary>
    /// The expression, name and getter handed to Choose are typed against
    /// TradeParametersViewModelBase, while the PropertyObservable and its getter use
    /// IcebergParametersViewModel. Both read UserCurrency from the same obj, so obj must be usable
    /// as either type at runtime for both casts to succeed.
    /// </summary>
    private static IObservable<string> __WhenAnyValue_000014A1EF611409(global::MITEVEX.ViewModels.ViewModels.Algos.Parameters.IcebergParametersViewModel obj) { return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<string>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Trading.TradeParametersViewModelBase, string>>)(__e => __e.UserCurrency)).Body, nameof(global::MITEVEX.ViewModels.ViewModels.Trading.TradeParametersViewModelBase.UserCurrency), false, 5, static (object __o) => ((global::MITEVEX.ViewModels.ViewModels.Trading.TradeParametersViewModelBase)__o).UserCurrency, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, nameof(global::MITEVEX.ViewModels.ViewModels.Algos.Parameters.IcebergParametersViewModel.UserCurrency), static __o => ((global::MITEVEX.ViewModels.ViewModels.Algos.Parameters.IcebergParametersViewModel)__o)
.UserCurrency, true)); }

    /// <summary>
    /// Form for AuthenticationViewModel whose observed value is a Task.
    /// </summary>
    internal static IObservable<global::System.Threading.Tasks.Task> __Intercept_WhenAnyValue_7FFFE911E3D9DEA1(
        this global::MITEVEX.ViewModels.ViewModels.Authentication.AuthenticationViewModel objectToMonitor,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.AuthenticationViewModel, global::System.Threading.Tasks.Task>> property1,
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
        [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) 
    {
        return __WhenAnyValue_7FFFE911E3D9DEA1(objectToMonitor);
    }

    /// <summary>
    /// Observes WaitForInitialise itself: subscribers receive Task instances as the property
    /// changes, not their results, and must await them if they need completion.
    /// </summary>
    private static IObservable<global::System.Threading.Tasks.Task> __WhenAnyValue_7FFFE911E3D9DEA1(global::MITEVEX.ViewModels.ViewModels.Authentication.AuthenticationViewModel obj) { return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Threading.Tasks.Task>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.AuthenticationViewModel, global::System.Threading.Tasks.Task>>)(__e => __e.WaitForInitialise)).Body, nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.AuthenticationViewModel.WaitForInitialise), false, 5, static (object __o) => ((global::MITEVEX.ViewModels.ViewModels.Authentication.AuthenticationViewModel)__o).WaitForInitialise, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Threading.Tasks.Task>(obj, nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.AuthenticationViewModel.WaitForInitialise), static __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.AuthenticationViewModel)__o)
.WaitForInitialise, true)); }

    /// <summary>
    /// Bool form for EndUserServicesAgreementDialogContentViewModel.
    /// </summary>
    internal static IObservable<bool> __Intercept_WhenAnyValue_0000012694228746(
        this global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EndUserServicesAgreementDialogContentViewModel objectToMonitor,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EndUserServicesAgreementDialogContentViewModel, bool>> property1,
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
        [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) 
    {
        return __WhenAnyValue_0000012694228746(objectToMonitor);
    }

    /// <summary>
    /// The expression, name and getter given to Choose go through
    /// EndUserServicesAgreementViewModel, while the PropertyObservable casts to the dialog content
    /// view model. Both name TermsOfServiceAccepted on the same obj, so the object must satisfy
    /// both casts when their getters run.
    /// </summary>
    private static IObservable<bool> __WhenAnyValue_0000012694228746(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EndUserServicesAgreementDialogContentViewModel obj) { return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementViewModel, bool>>)(__e => __e.TermsOfServiceAccepted)).Body, nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementViewModel.TermsOfServiceAccepted), false, 5, static (object __o) => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Registration.EndUserServicesAgreementViewModel)__o).TermsOfServiceAccepted, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EndUserServicesAgreementDialogContentViewModel.TermsOfServiceAccepted), static __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EndUserServicesAgreementDialogContentViewModel)__o)
.TermsOfServiceAccepted, true)); }

    /// <summary>
    /// The first of two identically shaped string forms on EnterAuthenticatorCodeViewModel. Because
    /// the lambda is ignored, only the suffix separates them: this one leads to
    /// RawAuthenticatorCode.
    /// </summary>
    internal static IObservable<string> __Intercept_WhenAnyValue_7FFFD56DA6ACAD03(
        this global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel objectToMonitor,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel, string>> property1,
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
        [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) {
        return __WhenAnyValue_7FFFD56DA6ACAD03(objectToMonitor);
    }

    /// <summary>
    /// The second string form on the same view model. Its suffix routes it to OTPCode even though
    /// its parameter list is identical to the one above.
    /// </summary>
    internal static IObservable<string> __Intercept_WhenAnyValue_7FFFD56CEA142A8B(
        this global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel objectToMonitor,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel, string>> property1,
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
        [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) {
        return __WhenAnyValue_7FFFD56CEA142A8B(objectToMonitor);
    }

    /// <summary>
    /// Observes RawAuthenticatorCode, with a static getter and a PropertyObservable on that
    /// property.
    /// </summary>
    private static IObservable<string> __WhenAnyValue_7FFFD56DA6ACAD03(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel obj) { return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<string>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel, string>>)(__e => __e.RawAuthenticatorCode)).Body, nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel.RawAuthenticatorCode), false, 5, static (object __o) => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel)__o).RawAuthenticatorCode, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel.RawAuthenticatorCode), static __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel)__o)
.RawAuthenticatorCode, true)); }

    /// <summary>
    /// Observes OTPCode in the same way. Swapping the suffix targets of these two builders would
    /// silently swap which code each caller sees.
    /// </summary>
    private static IObservable<string> __WhenAnyValue_7FFFD56CEA142A8B(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel obj) { return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<string>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel, string>>)(__e => __e.OTPCode)).Body, nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel.OTPCode), false, 5, static (object __o) => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel)__o).OTPCode, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel.OTPCode), static __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.EnterAuthenticatorCodeViewModel)__o)
.OTPCode, true)); }

    /// <summary>
    /// String form for LoginDataViewModel. Its argument text, file path and line number are
    /// accepted only to match the call shape.
    /// </summary>
    internal static IObservable<string> __Intercept_WhenAnyValue_000010C4B3299D90(
        this global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel objectToMonitor,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, string>> property1,
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
        [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) 
    {
        return __WhenAnyValue_000010C4B3299D90(objectToMonitor);
    }

    /// <summary>
    /// Observes Email through Choose, with a PropertyObservable on Email as the alternative source.
    /// </summary>
    private static IObservable<string> __WhenAnyValue_000010C4B3299D90(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel obj) { return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<string>(obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel, string>>)(__e => __e.Email)).Body, nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel.Email), false, 5, static (object __o) => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o).Email, new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(obj, nameof(global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel.Email), static __o => ((global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginDataViewModel)__o)
.Email, true)); }

    /// <summary>
    /// Six-lambda form for LoginViewModel. It yields PropertyValues of one DeviceComponents
    /// followed by five bools, in parameter order. All six expressions, their six argument strings
    /// and the caller details are ignored.
    /// </summary>
    internal static IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<global::MITEVEX.WebService.Models.DeviceComponents, bool, bool, bool, bool, bool>> __Intercept_WhenAnyValue_0000240A02CA1844(
        this global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel objectToMonitor,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel, global::MITEVEX.WebService.Models.DeviceComponents>> property1,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel, bool>> property2,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel, bool>> property3,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel, bool>> property4,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel, bool>> property5,
        global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Authentication.Login.LoginViewModel, bool>> property6,
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property2))] string property2Expression = "",
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property3))] string property3Expression = "",
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property4))] string property4Expression = "",
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property5))] string property5Expression = "",
        [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property6))] string property6Expression = "",
        [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
        [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) {
            // Hands only the view model to the builder with the matching suffix, which decides
            // which six members are combined.
            return __WhenAnyValue_0000240A02CA1844(objectToMonitor);
        }
}
