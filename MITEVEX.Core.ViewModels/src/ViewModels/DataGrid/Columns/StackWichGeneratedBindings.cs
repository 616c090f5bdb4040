/*
 * Provides a typed BindTo overload that binds a bool stream to one property of
 * ChooseColumnsDialogViewModel, choosing the binding by the source text of the selector.
 */
using System;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using ReactiveUI;

using global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;

internal static class StackWichGeneratedBindings
{
    /// <summary>
    /// CallerArgumentExpression fills expression with the caller's selector text, which is what the
    /// branch below compares.
    /// </summary>
    internal static IDisposable BindTo(this IObservable<bool> source, global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ChooseColumnsDialogViewModel target, Expression<Func<global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ChooseColumnsDialogViewModel, bool>> property, [CallerArgumentExpression(nameof(property))] string expression = "")
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);
        // Only the exact text "x => x.CanAdd" matches; another parameter name or different spacing
        // falls through to the exception.
        if (expression == "x => x.CanAdd")
            return CompatibleBinding.Bind(
                source,
                target,
                value => value,
                (host, value) => host.CanAdd = value,
                host => host.CanAdd,
                "x => x.CanAdd");
        throw new InvalidOperationException("No generated BindTo matches the selector.");
    }
}
