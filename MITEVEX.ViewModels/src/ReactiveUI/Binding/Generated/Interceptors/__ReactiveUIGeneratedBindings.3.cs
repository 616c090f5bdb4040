/*
 * Answers WhenAnyValue calls on several view models, each with an observable built for one fixed
 * property or a fixed set of properties. Each internal extension method takes the monitored object
 * and passes it, plus a selector in one case, to a private helper. Most helpers hand
 * PluginObservationSource.Choose two things: a description of the property (expression body, name
 * and object-typed getter) and a ready PropertyObservable over INotifyPropertyChanged. The
 * EditableTitle helper maps Choose's stream through the caller's selector with Select. The
 * three-property DMAViewModel helper resolves each property on its own, using a plugin from
 * ObservationAffinityChecker when one is returned and the PropertyObservable otherwise, then joins
 * the three with CombineLatest into PropertyValues.
 */
#nullable enable

using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using ReactiveUI;
using ReactiveUI.Binding.Observables;

namespace ReactiveUI.Binding.Generated.Interceptors;

internal static partial class __ReactiveUIGeneratedBindings
{
    /// <summary>
    /// Handles WhenAnyValue(x =&gt; x.Title) on an InstrumentLinkDashboardInfo and emits string
    /// values of Title. C# fills property1Expression, callerFilePath and callerLineNumber from the
    /// call site when they are omitted. The watched property is fixed by the helper body rather
    /// than taken from property1, so a call site naming another property would not change what is
    /// observed.
    /// </summary>
    internal static global::System.IObservable<string> __Intercept_WhenAnyValue_00001C55C8B5C0FC(
            this global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardInfo objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardInfo, string>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // A null objectToMonitor is passed on unchanged, because no check happens before the
        // helper builds observables around it.
        return __WhenAnyValue_00001C55C8B5C0FC(objectToMonitor);
    }

    /// <summary>
    /// Builds the Title stream for one InstrumentLinkDashboardInfo. Every call constructs new
    /// observable objects, and nothing is cached between calls.
    /// </summary>
    private static global::System.IObservable<string> __WhenAnyValue_00001C55C8B5C0FC(
            global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardInfo obj)
    {
        // Choose receives two ways of observing Title: the expression body, property name and
        // object-typed getter describe it, and the last argument is a PropertyObservable already
        // tied to the instance's PropertyChanged interface. C# evaluates arguments before the
        // call, so that PropertyObservable is constructed on every call whichever source Choose
        // returns. The explicit cast to INotifyPropertyChanged throws InvalidCastException at run
        // time if the instance does not implement it.
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource
            .Choose(
                obj,
                ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardInfo, string>>)(__e => __e.Title)).Body,
                nameof(global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardInfo.Title),
                false,
                5,
                (global::System.Func<object, string>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardInfo)__o).Title),
                new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(
                    (global::System.ComponentModel.INotifyPropertyChanged)obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardInfo.Title),
                    (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, string>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardInfo)__o).Title),
                    true));
    }
    /// <summary>
    /// Handles WhenAnyValue for LinkColor on an InstrumentAwareWidgetViewModel and emits
    /// InstrumentLinkColor values.
    /// </summary>
    internal static global::System.IObservable<global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.InstrumentLinkColor> __Intercept_WhenAnyValue_0000181655240DB5(
            this global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentAwareWidgetViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentAwareWidgetViewModel, global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.InstrumentLinkColor>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Passes the widget to the LinkColor helper as its only input.
        return __WhenAnyValue_0000181655240DB5(objectToMonitor);
    }

    /// <summary>
    /// Helper for LinkColor. Unlike the Title helper above, most of its pieces reach the property
    /// through WidgetViewModel rather than the monitored type.
    /// </summary>
    private static global::System.IObservable<global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.InstrumentLinkColor> __WhenAnyValue_0000181655240DB5(
            global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentAwareWidgetViewModel obj)
    {
        // The expression tree, the nameof string and the object getter are typed against
        // WidgetViewModel, so they name LinkColor as seen on that type. The PropertyObservable
        // getter casts to InstrumentAwareWidgetViewModel instead. Any object given to the object
        // getter must be a WidgetViewModel, and any object given to the notify getter must be an
        // InstrumentAwareWidgetViewModel, or the cast throws.
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource
            .Choose(
                obj,
                ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.WidgetViewModel, global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.InstrumentLinkColor>>)(__e => __e.LinkColor)).Body,
                nameof(global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.WidgetViewModel.LinkColor),
                false,
                5,
                (global::System.Func<object, global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.InstrumentLinkColor>)((__o) => ((global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.WidgetViewModel)__o).LinkColor),
                new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.InstrumentLinkColor>(
                    (global::System.ComponentModel.INotifyPropertyChanged)obj,
                    nameof(global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.WidgetViewModel.LinkColor),
                    (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.InstrumentLinkColor>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentAwareWidgetViewModel)__o).LinkColor),
                    true));
    }
    /// <summary>
    /// Handles Title on an InstrumentLinkDashboardViewModel. Here Title is reached through
    /// DockableBase, whereas the InstrumentLinkDashboardInfo overload types its Title expression on
    /// that class itself.
    /// </summary>
    internal static global::System.IObservable<string> __Intercept_WhenAnyValue_7FFFC58C932BA312(
            this global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardViewModel, string>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Forwards the dashboard view model unchanged to the DockableBase-typed Title helper.
        return __WhenAnyValue_7FFFC58C932BA312(objectToMonitor);
    }

    /// <summary>
    /// This helper and the InstrumentLinkDashboardInfo one both return IObservable&lt;string&gt;.
    /// C# picks between the two entry points by the receiver's static type at the call site.
    /// </summary>
    private static global::System.IObservable<string> __WhenAnyValue_7FFFC58C932BA312(
            global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardViewModel obj)
    {
        // The expression, name and object getter use DockableBase, so they accept any DockableBase
        // instance. The notify getter first casts to InstrumentLinkDashboardViewModel and then to
        // DockableBase, so there the run-time check is against the concrete view model type.
        // Renaming Title on DockableBase changes the nameof string here with it.
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource
            .Choose(
                obj,
                ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.Core.ViewModels.ViewModels.Docking.DockableBase, string>>)(__e => __e.Title)).Body,
                nameof(global::MITEVEX.Core.ViewModels.ViewModels.Docking.DockableBase.Title),
                false,
                5,
                (global::System.Func<object, string>)((__o) => ((global::MITEVEX.Core.ViewModels.ViewModels.Docking.DockableBase)__o).Title),
                new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(
                    (global::System.ComponentModel.INotifyPropertyChanged)obj,
                    nameof(global::MITEVEX.Core.ViewModels.ViewModels.Docking.DockableBase.Title),
                    (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, string>)((__o) => ((global::MITEVEX.Core.ViewModels.ViewModels.Docking.DockableBase)(global::MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardViewModel)__o).Title),
                    true));
    }
    /// <summary>
    /// Handles the nullable IsChecked on an AccountGroupViewModel. A bool? has a third, null state
    /// besides true and false, and the returned stream is typed to carry it.
    /// </summary>
    internal static global::System.IObservable<bool?> __Intercept_WhenAnyValue_0000338D0AA5BCC9(
            this global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountGroupViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountGroupViewModel, bool?>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Forwards the account group to its IsChecked helper.
        return __WhenAnyValue_0000338D0AA5BCC9(objectToMonitor);
    }

    /// <summary>
    /// Builds the IsChecked stream for one account group. The type stays bool? from getter to
    /// result, so subscribers must handle null.
    /// </summary>
    private static global::System.IObservable<bool?> __WhenAnyValue_0000338D0AA5BCC9(
            global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountGroupViewModel obj)
    {
        // Same Choose layout as the Title helpers: a descriptive triple for IsChecked plus a
        // PropertyObservable<bool?>. The key passed to PropertyObservable comes from nameof, so it
        // stays in step with the property if the property is renamed.
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource
            .Choose(
                obj,
                ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountGroupViewModel, bool?>>)(__e => __e.IsChecked)).Body,
                nameof(global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountGroupViewModel.IsChecked),
                false,
                5,
                (global::System.Func<object, bool?>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountGroupViewModel)__o).IsChecked),
                new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool?>(
                    (global::System.ComponentModel.INotifyPropertyChanged)obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountGroupViewModel.IsChecked),
                    (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, bool?>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountGroupViewModel)__o).IsChecked),
                    true));
    }
    /// <summary>
    /// Handles IsChecked on an AccountOptionViewModel. Here IsChecked is a plain bool, so unlike
    /// the group overloads the stream has no null state.
    /// </summary>
    internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_00002AD685562691(
            this global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountOptionViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountOptionViewModel, bool>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Forwards the account option to its IsChecked helper.
        return __WhenAnyValue_00002AD685562691(objectToMonitor);
    }

    /// <summary>
    /// Produces IObservable&lt;bool&gt; for one account option.
    /// </summary>
    private static global::System.IObservable<bool> __WhenAnyValue_00002AD685562691(
            global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountOptionViewModel obj)
    {
        // Both getters cast to AccountOptionViewModel and read IsChecked through that type each
        // time they run. The nameof string is the property name passed to PropertyObservable
        // alongside the INotifyPropertyChanged source.
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource
            .Choose(
                obj,
                ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountOptionViewModel, bool>>)(__e => __e.IsChecked)).Body,
                nameof(global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountOptionViewModel.IsChecked),
                false,
                5,
                (global::System.Func<object, bool>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountOptionViewModel)__o).IsChecked),
                new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(
                    (global::System.ComponentModel.INotifyPropertyChanged)obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountOptionViewModel.IsChecked),
                    (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, bool>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.AccountOptionViewModel)__o).IsChecked),
                    true));
    }
    /// <summary>
    /// Handles the bool IsChecked on a ClassificationOptionViewModel.
    /// </summary>
    internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_00001FE274B87818(
            this global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.ClassificationOptionViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.ClassificationOptionViewModel, bool>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Forwards the classification option to its IsChecked helper.
        return __WhenAnyValue_00001FE274B87818(objectToMonitor);
    }

    /// <summary>
    /// Returns IObservable&lt;bool&gt; for one classification option.
    /// </summary>
    private static global::System.IObservable<bool> __WhenAnyValue_00001FE274B87818(
            global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.ClassificationOptionViewModel obj)
    {
        // Same shape as the AccountOptionViewModel helper, differing only in the cast target. Each
        // helper repeats the full Choose call, so a change to its argument list has to be made in
        // every one of them.
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource
            .Choose(
                obj,
                ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.ClassificationOptionViewModel, bool>>)(__e => __e.IsChecked)).Body,
                nameof(global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.ClassificationOptionViewModel.IsChecked),
                false,
                5,
                (global::System.Func<object, bool>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.ClassificationOptionViewModel)__o).IsChecked),
                new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(
                    (global::System.ComponentModel.INotifyPropertyChanged)obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.ClassificationOptionViewModel.IsChecked),
                    (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, bool>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.ClassificationOptionViewModel)__o).IsChecked),
                    true));
    }
    /// <summary>
    /// Handles bool? IsChecked on a CoinGroupViewModel, in the same way as the
    /// AccountGroupViewModel overload.
    /// </summary>
    internal static global::System.IObservable<bool?> __Intercept_WhenAnyValue_0000201BB5610163(
            this global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinGroupViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinGroupViewModel, bool?>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Forwards the coin group to its IsChecked helper.
        return __WhenAnyValue_0000201BB5610163(objectToMonitor);
    }

    /// <summary>
    /// Builds the bool? IsChecked stream for one coin group.
    /// </summary>
    private static global::System.IObservable<bool?> __WhenAnyValue_0000201BB5610163(
            global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinGroupViewModel obj)
    {
        // Choose gets the same constant pair, false and 5, as every other single-property helper
        // here. What they select is decided inside Choose and is not interpreted in this method.
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource
            .Choose(
                obj,
                ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinGroupViewModel, bool?>>)(__e => __e.IsChecked)).Body,
                nameof(global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinGroupViewModel.IsChecked),
                false,
                5,
                (global::System.Func<object, bool?>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinGroupViewModel)__o).IsChecked),
                new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool?>(
                    (global::System.ComponentModel.INotifyPropertyChanged)obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinGroupViewModel.IsChecked),
                    (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, bool?>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinGroupViewModel)__o).IsChecked),
                    true));
    }
    /// <summary>
    /// Handles IsChecked on a CoinOptionViewModel. Unlike the account and classification options,
    /// the coin option exposes bool?, so null values can arrive.
    /// </summary>
    internal static global::System.IObservable<bool?> __Intercept_WhenAnyValue_000001D0510BE6B7(
            this global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinOptionViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinOptionViewModel, bool?>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Forwards the coin option to its IsChecked helper.
        return __WhenAnyValue_000001D0510BE6B7(objectToMonitor);
    }

    /// <summary>
    /// Builds the bool? IsChecked stream for one coin option.
    /// </summary>
    private static global::System.IObservable<bool?> __WhenAnyValue_000001D0510BE6B7(
            global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinOptionViewModel obj)
    {
        // The object getter and the notify getter both cast to CoinOptionViewModel. Passing any
        // other type to either one throws InvalidCastException instead of yielding null.
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource
            .Choose(
                obj,
                ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinOptionViewModel, bool?>>)(__e => __e.IsChecked)).Body,
                nameof(global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinOptionViewModel.IsChecked),
                false,
                5,
                (global::System.Func<object, bool?>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinOptionViewModel)__o).IsChecked),
                new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool?>(
                    (global::System.ComponentModel.INotifyPropertyChanged)obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinOptionViewModel.IsChecked),
                    (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, bool?>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.CoinOptionViewModel)__o).IsChecked),
                    true));
    }
    /// <summary>
    /// Handles the bool IsChecked on an OrderStateOptionViewModel.
    /// </summary>
    internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFC41DFF39D3FB(
            this global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.OrderStateOptionViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.OrderStateOptionViewModel, bool>> property1,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Forwards the order-state option to its IsChecked helper.
        return __WhenAnyValue_7FFFC41DFF39D3FB(objectToMonitor);
    }

    /// <summary>
    /// Returns IObservable&lt;bool&gt; for one order-state option.
    /// </summary>
    private static global::System.IObservable<bool> __WhenAnyValue_7FFFC41DFF39D3FB(
            global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.OrderStateOptionViewModel obj)
    {
        // Reads IsChecked on OrderStateOptionViewModel. Because bool is a value type, each
        // emission is a copy of the flag as it was when the getter ran.
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource
            .Choose(
                obj,
                ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.OrderStateOptionViewModel, bool>>)(__e => __e.IsChecked)).Body,
                nameof(global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.OrderStateOptionViewModel.IsChecked),
                false,
                5,
                (global::System.Func<object, bool>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.OrderStateOptionViewModel)__o).IsChecked),
                new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(
                    (global::System.ComponentModel.INotifyPropertyChanged)obj,
                    nameof(global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.OrderStateOptionViewModel.IsChecked),
                    (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, bool>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters.OrderStateOptionViewModel)__o).IsChecked),
                    true));
    }
    /// <summary>
    /// Handles WhenAnyValue(x =&gt; x.EditableTitle, selector) on a
    /// ConfigurableDataGridDialogViewModel. The watched value is a string, but the returned stream
    /// carries selector's bool results. This is the only single-property entry point that forwards
    /// a second argument.
    /// </summary>
    internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFEB253C74A0E2(
            this global::MITEVEX.ViewModels.ViewModels.Dialogs.ConfigurableDataGridDialogViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Dialogs.ConfigurableDataGridDialogViewModel, string>> property1,
            global::System.Func<string, bool> selector,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Passes both the instance and selector on. Selector is not invoked in this method.
        return __WhenAnyValue_7FFFEB253C74A0E2(objectToMonitor, selector);
    }

    /// <summary>
    /// Combines the EditableTitle stream with the caller's projection.
    /// </summary>
    private static global::System.IObservable<bool> __WhenAnyValue_7FFFEB253C74A0E2(
            global::MITEVEX.ViewModels.ViewModels.Dialogs.ConfigurableDataGridDialogViewModel obj,
            global::System.Func<string, bool> selector)
    {
        // Select wraps the stream Choose returns and maps each EditableTitle string through
        // selector, so subscribers see only the bool. For example, with selector s => s.Length >
        // 3, a title of "Orders" emits true and "Log" emits false. The inner Choose call has the
        // same argument layout as the single-property helpers above.
        return global::ReactiveUI.Primitives.Reactive.LinqExtensions.Select(
            global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource
                .Choose(
                    obj,
                    ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Dialogs.ConfigurableDataGridDialogViewModel, string>>)(__e => __e.EditableTitle)).Body,
                    nameof(global::MITEVEX.ViewModels.ViewModels.Dialogs.ConfigurableDataGridDialogViewModel.EditableTitle),
                    false,
                    5,
                    (global::System.Func<object, string>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.Dialogs.ConfigurableDataGridDialogViewModel)__o).EditableTitle),
                    new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(
                        (global::System.ComponentModel.INotifyPropertyChanged)obj,
                        nameof(global::MITEVEX.ViewModels.ViewModels.Dialogs.ConfigurableDataGridDialogViewModel.EditableTitle),
                        (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, string>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.Dialogs.ConfigurableDataGridDialogViewModel)__o).EditableTitle),
                        true)
                ),
            selector
        );
    }
    /// <summary>
    /// Handles watching ExchangeName, SymbolSW and ApiKeyUniqueId together on a DMAViewModel.
    /// Results are PropertyValues whose three type arguments follow the argument order:
    /// ExchangeName first, then the two strings.
    /// </summary>
    internal static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<global::MITEVEX.WebService.Models.ExchangeName, string, string>> __Intercept_WhenAnyValue_00000DED3A31E23F(
            this global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel, global::MITEVEX.WebService.Models.ExchangeName>> property1,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel, string>> property2,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel, string>> property3,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property2))] string property2Expression = "",
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property3))] string property3Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Forwards only the view model, because the helper fixes all three properties.
        return __WhenAnyValue_00000DED3A31E23F(objectToMonitor);
    }

    /// <summary>
    /// Resolves each property in three steps and then combines them. The three blocks are
    /// independent, but their results must stay bound to __p1, __p2 and __p3 in this order, because
    /// that order sets the slots of PropertyValues.
    /// </summary>
    private static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<global::MITEVEX.WebService.Models.ExchangeName, string, string>> __WhenAnyValue_00000DED3A31E23F(
            global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel obj)
    {
        // Step one for ExchangeName builds a PropertyObservable over the PropertyChanged
        // interface. It is built before the plugin lookup so that it exists as the fallback
        // whether or not a plugin is found.
        global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.WebService.Models.ExchangeName> __p_ExchangeName = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::MITEVEX.WebService.Models.ExchangeName>(
            (global::System.ComponentModel.INotifyPropertyChanged)obj,
            nameof(global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel.ExchangeName),
            (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, global::MITEVEX.WebService.Models.ExchangeName>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel)__o).ExchangeName),
            true);
        // Step two asks ObservationAffinityChecker for a plugin for the DMAViewModel type and the
        // ExchangeName name, passing 5 and false, the same constants the single-property helpers
        // give Choose. A null result sends the next statement to the fallback.
        global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __p_ExchangeName_plugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel), nameof(global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel.ExchangeName), 5, false);
        // Step three picks the source. With a plugin, it builds a PluginPropertyObservable from
        // the plugin, the instance as object, the expression body, the name and the object getter.
        // Without one, it uses the PropertyObservable from step one. For example, if
        // FindHigherAffinityPlugin returns null, __p_ExchangeName_interceptor is the very same
        // object as __p_ExchangeName.
        global::System.IObservable<global::MITEVEX.WebService.Models.ExchangeName> __p_ExchangeName_interceptor = __p_ExchangeName_plugin is not null ? new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<global::MITEVEX.WebService.Models.ExchangeName>(
            __p_ExchangeName_plugin,
            (object)obj,
            ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel, global::MITEVEX.WebService.Models.ExchangeName>>)(__e => __e.ExchangeName)).Body,
            nameof(global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel.ExchangeName),
            (global::System.Func<object, global::MITEVEX.WebService.Models.ExchangeName>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel)__o).ExchangeName),
            false,
            true) : __p_ExchangeName;
        // __p1 is the first CombineLatest input, so ExchangeName fills the first slot of every
        // PropertyValues.
        global::System.IObservable<global::MITEVEX.WebService.Models.ExchangeName> __p1 = __p_ExchangeName_interceptor;
        // SymbolSW repeats the three steps, starting with its own PropertyObservable<string>.
        global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string> __p_SymbolSW = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(
            (global::System.ComponentModel.INotifyPropertyChanged)obj,
            nameof(global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel.SymbolSW),
            (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, string>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel)__o).SymbolSW),
            true);
        // The SymbolSW lookup is separate from the ExchangeName lookup, so the two properties can
        // end up on different kinds of source.
        global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __p_SymbolSW_plugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel), nameof(global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel.SymbolSW), 5, false);
        // Chooses between a plugin-backed observable and the SymbolSW PropertyObservable according
        // to whether the lookup returned null.
        global::System.IObservable<string> __p_SymbolSW_interceptor = __p_SymbolSW_plugin is not null ? new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<string>(
            __p_SymbolSW_plugin,
            (object)obj,
            ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel, string>>)(__e => __e.SymbolSW)).Body,
            nameof(global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel.SymbolSW),
            (global::System.Func<object, string>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel)__o).SymbolSW),
            false,
            true) : __p_SymbolSW;
        // SymbolSW becomes the second input and the second slot.
        global::System.IObservable<string> __p2 = __p_SymbolSW_interceptor;
        // ApiKeyUniqueId, the third property, repeats the pattern once more.
        global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string> __p_ApiKeyUniqueId = new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<string>(
            (global::System.ComponentModel.INotifyPropertyChanged)obj,
            nameof(global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel.ApiKeyUniqueId),
            (global::System.Func<global::System.ComponentModel.INotifyPropertyChanged, string>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel)__o).ApiKeyUniqueId),
            true);
        // Plugin lookup for ApiKeyUniqueId, with the same type and constants as the other two.
        global::ReactiveUI.Binding.Reactive.ICreatesObservableForProperty __p_ApiKeyUniqueId_plugin = global::ReactiveUI.Binding.Reactive.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(typeof(global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel), nameof(global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel.ApiKeyUniqueId), 5, false);
        // Final source choice for ApiKeyUniqueId. All three choices are made when the helper runs,
        // before anything subscribes, so a plugin registered later does not affect an observable
        // already returned.
        global::System.IObservable<string> __p_ApiKeyUniqueId_interceptor = __p_ApiKeyUniqueId_plugin is not null ? new global::ReactiveUI.Binding.Reactive.Observables.PluginPropertyObservable<string>(
            __p_ApiKeyUniqueId_plugin,
            (object)obj,
            ((global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel, string>>)(__e => __e.ApiKeyUniqueId)).Body,
            nameof(global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel.ApiKeyUniqueId),
            (global::System.Func<object, string>)((__o) => ((global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel)__o).ApiKeyUniqueId),
            false,
            true) : __p_ApiKeyUniqueId;
        // ApiKeyUniqueId fills the third slot.
        global::System.IObservable<string> __p3 = __p_ApiKeyUniqueId_interceptor;
        // CombineLatest joins the three sources, and the lambda packs each set of latest values
        // into PropertyValues in the order p1, p2, p3. For example, after ExchangeName E, SymbolSW
        // "AB" and ApiKeyUniqueId "k1", a change of SymbolSW to "CD" yields (E, "CD", "k1"). The
        // lambda is static, so it cannot capture obj or any local.
        return global::ReactiveUI.Primitives.Reactive.LinqExtensions.CombineLatest(
            __p1,
            __p2,
            __p3,
            static (global::MITEVEX.WebService.Models.ExchangeName p1, string p2, string p3) => new global::ReactiveUI.Binding.Reactive.PropertyValues<global::MITEVEX.WebService.Models.ExchangeName, string, string>(p1, p2, p3)
        );
    }
    /// <summary>
    /// Handles four DMAViewModel properties, two strings followed by two bools, and returns
    /// PropertyValues&lt;string, string, bool, bool&gt; in the same order as the property
    /// arguments.
    /// </summary>
    internal static global::System.IObservable<global::ReactiveUI.Binding.Reactive.PropertyValues<string, string, bool, bool>> __Intercept_WhenAnyValue_00000DEC57A3770D(
            this global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel objectToMonitor,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel, string>> property1,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel, string>> property2,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel, bool>> property3,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel, bool>> property4,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "",
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property2))] string property2Expression = "",
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property3))] string property3Expression = "",
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property4))] string property4Expression = "",
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Forwards only the view model to the four-property helper, which fixes which properties
        // are watched and how they are combined.
        return __WhenAnyValue_00000DEC57A3770D(objectToMonitor);
    }
}
