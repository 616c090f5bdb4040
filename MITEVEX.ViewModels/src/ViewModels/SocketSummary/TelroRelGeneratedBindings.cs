/*
 * Binds an int observable to BosSocketDetailViewModel.TotalSubscriptionsSent. The selector's
 * source text is matched, and the assignment goes through a dedicated setter rather than
 * reflection over the expression.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.SocketSummary;

internal static class TelroRelGeneratedBindings
{
    internal static IDisposable BindTo(this IObservable<int> source, BosSocketDetailViewModel target, Expression<Func<BosSocketDetailViewModel, int>> property, [CallerArgumentExpression("property")] string expression = "")
    {
        ArgumentNullException.ThrowIfNull(source);

        ArgumentNullException.ThrowIfNull(target);

        ArgumentNullException.ThrowIfNull(property);

        // expression holds the caller's lambda text. A different parameter name or different
        // spacing throws InvalidOperationException even when the selector points to the same
        // property.
        return expression switch
        {
            "x => x.TotalSubscriptionsSent" => CompatibleBinding.Bind<int, BosSocketDetailViewModel, int>(source, target,
                value =>
                 value,
                (host, value) => BosSocketDetailViewModel.__SWBindingSet_TotalSubscriptionsSent(host, value),
                host => host.TotalSubscriptionsSent,
                "x => x.TotalSubscriptionsSent"),
            _ => throw new InvalidOperationException("No generated BindTo matches the selector.")
        };
    }
}
