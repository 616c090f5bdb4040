using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace ReactiveUI
{
    public static class CompatibleBindingExtensions
    {
        /// <summary>
        /// Always throws InvalidOperationException, whatever the arguments. Being in the ReactiveUI
        /// namespace, it resolves as a BindTo extension on any observable.
        /// </summary>
        public static IDisposable BindTo<TValue, TTarget, TProperty>(
            this IObservable<TValue> source,
            TTarget target,
            Expression<Func<TTarget, TProperty>> property,
            [CallerArgumentExpression("property")] string expression = "")
            where TTarget : class
        {
            throw new InvalidOperationException("BindTo requires a TelroRel generated binding. Enable SW.ReactiveUI.Analyzers.");
        }
    }
}
