/*
 * Typed BindTo extension overloads that bind an observable to one property of a dashboard view
 * model. Each overload compares the caller's selector source text, captured by
 * CallerArgumentExpression, against a fixed set of strings. On a match it builds a binding from
 * explicit setter and getter delegates instead of analysing the expression. The Expression
 * argument is null-checked, but only its text decides the result. Any selector that is not listed
 * throws InvalidOperationException, including one that differs only in parameter name or spacing.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using ReactiveUI;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Private;
namespace MITEVEX.ViewModels.ViewModels.Dashboards;
internal static class TelroRelGeneratedBindings
{
    /// <summary>
    /// Binds a SymbolDisplayValue stream to DmaDashboardInfoViewModel.Symbol, writing through a
    /// static setter helper on the target type.
    /// </summary>
    internal static IDisposable BindTo(
        this IObservable<SymbolDisplayValue> source,
        DmaDashboardInfoViewModel target,
        Expression<Func<DmaDashboardInfoViewModel, SymbolDisplayValue>> property,
        [CallerArgumentExpression(nameof(property))] string expression = "")
    {
        // The null checks run before the text match, so a null argument throws
        // ArgumentNullException even when the selector would not match.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);

        // For example, source.BindTo(vm, x => x.Symbol) passes the text "x => x.Symbol" and
        // matches, while source.BindTo(vm, v => v.Symbol) passes "v => v.Symbol" and throws.
        if (expression == "x => x.Symbol")
        {
            // The arguments are the source, the target, a pass-through value selector, the setter,
            // the getter and the selector text.
            return ReactiveUI.CompatibleBinding.Bind<SymbolDisplayValue, DmaDashboardInfoViewModel, SymbolDisplayValue>(
                source,
                target,
                static value => value,
                static (host, value) => DmaDashboardInfoViewModel.__SWBindingSet_Symbol(host, value),
                static host => host.Symbol,
                "x => x.Symbol");
        }

        // This is reached for any other selector text, including a mismatching expression string
        // passed explicitly.
        throw new InvalidOperationException("No generated BindTo matches the selector.");
    }

    /// <summary>
    /// Binds an ExchangeName stream to the target's ExchangeName property through a static setter
    /// helper; only the exact text "x =&gt; x.ExchangeName" matches.
    /// </summary>
    internal static IDisposable BindTo(
        this IObservable<ExchangeName> source,
        DmaDashboardInfoViewModel target,
        Expression<Func<DmaDashboardInfoViewModel, ExchangeName>> property,
        [CallerArgumentExpression(nameof(property))] string expression = "")
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);

        if (expression == "x => x.ExchangeName")
        {
            return ReactiveUI.CompatibleBinding.Bind<ExchangeName, DmaDashboardInfoViewModel, ExchangeName>(
                source,
                target,
                static value => value,
                static (host, value) => DmaDashboardInfoViewModel.__SWBindingSet_ExchangeName(host, value),
                static host => host.ExchangeName,
                "x => x.ExchangeName");
        }

        throw new InvalidOperationException("No generated BindTo matches the selector.");
    }

    /// <summary>
    /// The string overload for DmaDashboardInfoViewModel accepts two selectors: ApiKeyUniqueId is
    /// written through its property setter, and SymbolSW goes through a static helper.
    /// </summary>
    internal static IDisposable BindTo(
        this IObservable<string> source,
        DmaDashboardInfoViewModel target,
        Expression<Func<DmaDashboardInfoViewModel, string>> property,
        [CallerArgumentExpression(nameof(property))] string expression = "")
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);

        // The switch has no default branch, so an unmatched text falls through to the throw below.
        switch (expression)
        {
            case "x => x.ApiKeyUniqueId":
                return ReactiveUI.CompatibleBinding.Bind<string, DmaDashboardInfoViewModel, string>(
                    source,
                    target,
                    static value => value,
                    static (host, value) => host.ApiKeyUniqueId = value,
                    static host => host.ApiKeyUniqueId,
                    "x => x.ApiKeyUniqueId");
            case "x => x.SymbolSW":
                return ReactiveUI.CompatibleBinding.Bind<string, DmaDashboardInfoViewModel, string>(
                    source,
                    target,
                    static value => value,
                    static (host, value) => DmaDashboardInfoViewModel.__SWBindingSet_SymbolSW(host, value),
                    static host => host.SymbolSW,
                    "x => x.SymbolSW");
        }

        throw new InvalidOperationException("No generated BindTo matches the selector.");
    }

    /// <summary>
    /// Binds a string stream to the info view model's Title through its property setter; only the
    /// exact text "x =&gt; x.Title" matches.
    /// </summary>
    internal static IDisposable BindTo(
        this IObservable<string> source,
        InstrumentLinkDashboardInfoViewModel target,
        Expression<Func<InstrumentLinkDashboardInfoViewModel, string>> property,
        [CallerArgumentExpression(nameof(property))] string expression = "")
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);

        if (expression == "x => x.Title")
        {
            return ReactiveUI.CompatibleBinding.Bind<string, InstrumentLinkDashboardInfoViewModel, string>(
                source,
                target,
                static value => value,
                static (host, value) => host.Title = value,
                static host => host.Title,
                "x => x.Title");
        }

        throw new InvalidOperationException("No generated BindTo matches the selector.");
    }

    /// <summary>
    /// The same Title binding as above, but for the header view model type.
    /// </summary>
    internal static IDisposable BindTo(
        this IObservable<string> source,
        InstrumentLinkDashboardHeaderViewModel target,
        Expression<Func<InstrumentLinkDashboardHeaderViewModel, string>> property,
        [CallerArgumentExpression(nameof(property))] string expression = "")
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);

        if (expression == "x => x.Title")
        {
            return ReactiveUI.CompatibleBinding.Bind<string, InstrumentLinkDashboardHeaderViewModel, string>(
                source,
                target,
                static value => value,
                static (host, value) => host.Title = value,
                static host => host.Title,
                "x => x.Title");
        }

        throw new InvalidOperationException("No generated BindTo matches the selector.");
    }
}
