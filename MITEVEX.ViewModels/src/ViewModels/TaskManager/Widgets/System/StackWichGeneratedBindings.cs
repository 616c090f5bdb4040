/*
 * Binds an observable TimeSpan to CPUUsageViewModel.UpTime through a setter on that view model,
 * picking the binding by the caller's selector text.
 */
using System;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using ReactiveUI;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;

#nullable enable
namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System
{
    internal static class StackWichGeneratedBindings
    {
        internal static IDisposable BindTo(
            this IObservable<global::System.TimeSpan> source,
            global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System.CPUUsageViewModel target,
            Expression<Func<global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System.CPUUsageViewModel, global::System.TimeSpan>> property,
            [CallerArgumentExpression(nameof(property))] string expression = "")
        {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(property);
            // The match is on the source text captured by CallerArgumentExpression, so the caller
            // must write exactly x => x.UpTime; an equivalent lambda such as vm => vm.UpTime falls
            // through to the exception.
            if (expression == "x => x.UpTime")
                return CompatibleBinding.Bind(source, target, value => value, (host, value) => global::MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System.CPUUsageViewModel.__SWBindingSet_UpTime(host, value), host => host.UpTime, "x => x.UpTime");
            throw new InvalidOperationException("No generated BindTo matches the selector.");
        }
    }
}
