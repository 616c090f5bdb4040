using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace ReactiveUI
{
    public static class CompatibleBindingExtensions
    {
        /// <summary>
        /// Being in the ReactiveUI namespace, it resolves as a BindTo extension on any observable
        /// that has no generated, more specific BindTo. Those calls are handed to ReactiveUI.Binding's
        /// runtime binding, which resolves the property path when bound.
        /// </summary>
        public static IDisposable BindTo<TValue, TTarget, TProperty>(
            this IObservable<TValue> source,
            TTarget target,
            Expression<Func<TTarget, TProperty>> property,
            [CallerArgumentExpression("property")] string expression = "")
            where TTarget : class
        {
            return global::ReactiveUI.Binding.ReactiveUIBindingExtensions.BindToUnsafe(source, target, property);
        }
    }
}
