/*
 * Provides typed BindTo extension overloads that push values from an observable into one property
 * of an orderbook header or item view model. Each overload first null-checks its arguments. It
 * then compares the caller's selector text, captured through CallerArgumentExpression, against a
 * fixed set of strings. On a match it hands ReactiveUI's CompatibleBinding.Bind an identity
 * converter, a setter, a getter and that same text. The expression tree itself is only
 * null-checked and never inspected, so only the exact source text of the lambda decides the
 * target. Any difference, such as a different parameter name or extra spacing, throws
 * InvalidOperationException.
 */
#nullable disable warnings

namespace MITEVEX.ViewModels.ViewModels.Orderbook;

#pragma warning disable
internal static class StackWichGeneratedBindings
{
    /// <summary>
    /// Binds a bool stream to the header's IsStacked. For example, calling BindTo(header, h =&gt;
    /// h.IsStacked) captures "h =&gt; h.IsStacked", which fails the comparison and throws, even
    /// though it names the same property.
    /// </summary>
    internal static global::System.IDisposable BindTo(this global::System.IObservable<bool> source, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel target, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel, bool>> property, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property")] string expression = "")
    { global::System.ArgumentNullException.ThrowIfNull(source); global::System.ArgumentNullException.ThrowIfNull(target); global::System.ArgumentNullException.ThrowIfNull(property); if (expression == "x => x.IsStacked") return global::ReactiveUI.CompatibleBinding.Bind(source, target, static value => value, static (host, value) => host.IsStacked = value, static host => host.IsStacked, "x => x.IsStacked"); throw new global::System.InvalidOperationException("No generated BindTo matches the selector."); }
    /// <summary>
    /// Binds a stream of PriceGroupingViewModel values to SelectedGrouping. The value passes
    /// through the identity converter unchanged. The static lambdas capture nothing, so no closure
    /// is allocated per call.
    /// </summary>
    internal static global::System.IDisposable BindTo(this global::System.IObservable<global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel> source, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel target, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookHeaderViewModel, global::MITEVEX.ViewModels.ViewModels.Orderbook.PriceGroupingViewModel>> property, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property")] string expression = "")
    { global::System.ArgumentNullException.ThrowIfNull(source); global::System.ArgumentNullException.ThrowIfNull(target); global::System.ArgumentNullException.ThrowIfNull(property); if (expression == "x => x.SelectedGrouping") return global::ReactiveUI.CompatibleBinding.Bind(source, target, static value => value, static (host, value) => host.SelectedGrouping = value, static host => host.SelectedGrouping, "x => x.SelectedGrouping"); throw new global::System.InvalidOperationException("No generated BindTo matches the selector."); }
    /// <summary>
    /// A single switch routes an int stream to one of three item properties. For example, "x =&gt;
    /// x.QtyDecimals" picks the QtyDecimals setter and getter, while "x =&gt; x.qtyDecimals" falls
    /// to default and throws. A new int property needs its own case here, or binding to it will
    /// throw.
    /// </summary>
    internal static global::System.IDisposable BindTo(this global::System.IObservable<int> source, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookItemViewModel target, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookItemViewModel, int>> property, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property")] string expression = "")
    { global::System.ArgumentNullException.ThrowIfNull(source); global::System.ArgumentNullException.ThrowIfNull(target); global::System.ArgumentNullException.ThrowIfNull(property); switch (expression) { case "x => x.PriceDecimals": return global::ReactiveUI.CompatibleBinding.Bind(source, target, static value => value, static (host, value) => host.PriceDecimals = value, static host => host.PriceDecimals, "x => x.PriceDecimals"); case "x => x.QtyDecimals": return global::ReactiveUI.CompatibleBinding.Bind(source, target, static value => value, static (host, value) => host.QtyDecimals = value, static host => host.QtyDecimals, "x => x.QtyDecimals"); case "x => x.SignificantQtyDecimals": return global::ReactiveUI.CompatibleBinding.Bind(source, target, static value => value, static (host, value) => host.SignificantQtyDecimals = value, static host => host.SignificantQtyDecimals, "x => x.SignificantQtyDecimals"); default: throw new global::System.InvalidOperationException("No generated BindTo matches the selector."); } }
    /// <summary>
    /// Binds a bool stream to the item's IsShaded. This is separate from the header overload at the
    /// top, because overload resolution chooses by the target type.
    /// </summary>
    internal static global::System.IDisposable BindTo(this global::System.IObservable<bool> source, global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookItemViewModel target, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.Orderbook.OrderbookItemViewModel, bool>> property, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property")] string expression = "")
    { global::System.ArgumentNullException.ThrowIfNull(source); global::System.ArgumentNullException.ThrowIfNull(target); global::System.ArgumentNullException.ThrowIfNull(property); if (expression == "x => x.IsShaded") return global::ReactiveUI.CompatibleBinding.Bind(source, target, static value => value, static (host, value) => host.IsShaded = value, static host => host.IsShaded, "x => x.IsShaded"); throw new global::System.InvalidOperationException("No generated BindTo matches the selector."); }
}
#pragma warning restore
