/*
 * Provides typed BindTo extensions that route an observable into a FilterDMAWidgetViewModel
 * property without evaluating the selector expression. The element type, bool or string, picks the
 * overload. The selector's source text, captured through CallerArgumentExpression, picks the
 * branch. Each branch hands ReactiveUI.CompatibleBinding.Bind an identity converter, a setter and
 * a getter for the matching property.
 */
#nullable enable

namespace MITEVEX.ViewModels.ViewModels.DMA
{
    using System;
    using global::System.Linq.Expressions;
    using global::System.Runtime.CompilerServices;
    internal static class StackWichGeneratedBindings
    {
        #region FilterDMAWidgetViewModel
        /// <summary>
        /// Create a generated binding from <c>x => x.FilterOnAccount</c>.
        /// </summary>
        /// <param name="source">Source observable.</param>
        /// <param name="target">Target view model.</param>
        /// <param name="property">Property selector.</param>
        /// <param name="expression">Expression text captured by the generator.</param>
        /// <returns>An <see cref="IDisposable"/> representing the binding.</returns>
        internal static IDisposable BindTo(this global::System.IObservable<bool> source, global::MITEVEX.ViewModels.ViewModels.DMA.FilterDMAWidgetViewModel target, Expression<Func<global::MITEVEX.ViewModels.ViewModels.DMA.FilterDMAWidgetViewModel, bool>> property, [CallerArgumentExpression(nameof(property))] string expression = "")
        {
            // Only nulls are checked here; the property expression is not compiled or inspected
            // beyond this.
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(property);

            // The match is on exact text, so "x => x.FilterOnAccount" binds, but an equivalent
            // lambda written with another parameter name or spacing falls through to the
            // exception.
            if (expression == "x => x.FilterOnAccount")
            {
                // The setter assigns the public property directly; the static getter reads it
                // back, and the last argument repeats the selector text.
                return ReactiveUI.CompatibleBinding.Bind(
                    source,
                    target,
                    (value) => value,
                    (host, value) => host.FilterOnAccount = value,
                    static (host) => host.FilterOnAccount,
                    "x => x.FilterOnAccount");
            }

            if (expression == "x => x.FilterOnSymbol")
            {
                return ReactiveUI.CompatibleBinding.Bind(
                    source,
                    target,
                    (value) => value,
                    (host, value) => host.FilterOnSymbol = value,
                    static (host) => host.FilterOnSymbol,
                    "x => x.FilterOnSymbol");
            }

            // Reached for any bool selector other than the two texts above, including an
            // explicitly passed empty expression.
            throw new InvalidOperationException("No generated BindTo matches the selector.");
        }

        /// <summary>
        /// Create a generated binding from <c>x => x.FilterText</c>.
        /// </summary>
        /// <param name="source">Source observable.</param>
        /// <param name="target">Target view model.</param>
        /// <param name="property">Property selector.</param>
        /// <param name="expression">Expression text captured by the generator.</param>
        /// <returns>An <see cref="IDisposable"/> representing the binding.</returns>
        internal static IDisposable BindTo(this global::System.IObservable<string> source, global::MITEVEX.ViewModels.ViewModels.DMA.FilterDMAWidgetViewModel target, Expression<Func<global::MITEVEX.ViewModels.ViewModels.DMA.FilterDMAWidgetViewModel, string>> property, [CallerArgumentExpression(nameof(property))] string expression = "")
        {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(property);

            if (expression == "x => x.FilterText")
            {
                // FilterText has a private setter, so this branch sets it through the view model's
                // internal helper instead of a lambda assignment.
                return ReactiveUI.CompatibleBinding.Bind(
                    source,
                    target,
                    (value) => value,
                    (host, value) => global::MITEVEX.ViewModels.ViewModels.DMA.FilterDMAWidgetViewModel.__SWBindingSet_FilterText(host, value),
                    static (host) => host.FilterText,
                    "x => x.FilterText");
            }

            // Only the FilterText selector is recognised for string sources.
            throw new InvalidOperationException("No generated BindTo matches the selector.");
        }
        #endregion
    }
}
#nullable restore
