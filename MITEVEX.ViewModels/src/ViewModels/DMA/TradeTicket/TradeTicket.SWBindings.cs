/*
 * Routes strongly typed BindTo calls from observables onto view-model properties without
 * evaluating the selector expression at run time. C# overload resolution picks a method by the
 * observable's element type and the target view model. Inside, the selector's source text is
 * captured by CallerArgumentExpression and matched against a fixed set of strings. The matching
 * arm hands ReactiveUI.CompatibleBinding an identity conversion, a setter, a getter and the same
 * text. Selectors that reach through TicketData use BindNested with an ObserveHost built on that
 * property, so writes land on the TicketDataViewModel rather than on the target.
 */
namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;

/// <summary>
/// The class holds no state and each method is a dispatcher, so making another property bindable
/// means adding a string arm to the overload whose element type and target type match that
/// property.
/// </summary>
internal static class TelroRelGeneratedBindings
{
    /// <summary>
    /// Binds a string stream to one of four feedback properties on PreTradeMetricsViewModel. For
    /// example, obs.BindTo(vm, x =&gt; x.BuySlippageFeedback) captures the text "x =&gt;
    /// x.BuySlippageFeedback", which selects the second arm and assigns each value unchanged to
    /// vm.BuySlippageFeedback.
    /// </summary>
    internal static global::System.IDisposable BindTo(
            this global::System.IObservable<string> source,
            global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel target,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.PreTradeMetricsViewModel, string>> property,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property))] string expression = "" )
    {
        // All three arguments are checked before dispatch, so a null argument raises
        // ArgumentNullException even when the selector text would not match; property is only
        // null-checked and never read afterwards.
        global::System.ArgumentNullException.ThrowIfNull(source);
        global::System.ArgumentNullException.ThrowIfNull(target);
        global::System.ArgumentNullException.ThrowIfNull(property);
        // Matching is exact and textual. Writing y => y.BuySlippageFeedback, adding spaces, or
        // passing expression explicitly with other text falls through to
        // InvalidOperationException, as does the empty default when no text is captured.
        return expression switch
            {
                "x => x.BuySweepPriceFeedback" => global::ReactiveUI.CompatibleBinding.Bind(source, target, static value => value, static (host, value) => host.BuySweepPriceFeedback = value, static host => host.BuySweepPriceFeedback, "x => x.BuySweepPriceFeedback"),
                "x => x.BuySlippageFeedback" => global::ReactiveUI.CompatibleBinding.Bind(source, target, static value => value, static (host, value) => host.BuySlippageFeedback = value, static host => host.BuySlippageFeedback, "x => x.BuySlippageFeedback"),
                "x => x.SellSweepPriceFeedback" => global::ReactiveUI.CompatibleBinding.Bind(source, target, static value => value, static (host, value) => host.SellSweepPriceFeedback = value, static host => host.SellSweepPriceFeedback, "x => x.SellSweepPriceFeedback"),
                "x => x.SellSlippageFeedback" => global::ReactiveUI.CompatibleBinding.Bind(source, target, static value => value, static (host, value) => host.SellSlippageFeedback = value, static host => host.SellSlippageFeedback, "x => x.SellSlippageFeedback"),
                _ => throw new global::System.InvalidOperationException( "No generated BindTo matches the selector." ),
            };
    }

    /// <summary>
    /// Binds nullable decimals to order-limit properties that live on the TicketData child of
    /// TicketsViewModel rather than on the target itself.
    /// </summary>
    internal static global::System.IDisposable BindTo(
            this global::System.IObservable<decimal?> source,
            global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel target,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, decimal?>> property,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property))] string expression = "" )
    {
        global::System.ArgumentNullException.ThrowIfNull(source);
        global::System.ArgumentNullException.ThrowIfNull(target);
        global::System.ArgumentNullException.ThrowIfNull(property);
        // Each arm builds its host observation from target and the TicketData getter, and its
        // setter and getter are typed on TicketDataViewModel. So x => x.TicketData.MaxOrderValue
        // writes each value to target.TicketData.MaxOrderValue, and a null decimal passes through
        // unchanged by the identity conversion.
        return expression switch
            {
                "x => x.TicketData.MaxOrderQuantity" => global::ReactiveUI.CompatibleBinding.BindNested(source, global::ReactiveUI.CompatibleBinding.ObserveHost<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(target, "TicketData", static host => host.TicketData), static value => value, static (host, value) => host.MaxOrderQuantity = value, static host => host.MaxOrderQuantity, "x => x.TicketData.MaxOrderQuantity"),
                "x => x.TicketData.MaxOrderValue" => global::ReactiveUI.CompatibleBinding.BindNested(source, global::ReactiveUI.CompatibleBinding.ObserveHost<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(target, "TicketData", static host => host.TicketData), static value => value, static (host, value) => host.MaxOrderValue = value, static host => host.MaxOrderValue, "x => x.TicketData.MaxOrderValue"),
                "x => x.TicketData.MinOrderQuantity" => global::ReactiveUI.CompatibleBinding.BindNested(source, global::ReactiveUI.CompatibleBinding.ObserveHost<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(target, "TicketData", static host => host.TicketData), static value => value, static (host, value) => host.MinOrderQuantity = value, static host => host.MinOrderQuantity, "x => x.TicketData.MinOrderQuantity"),
                "x => x.TicketData.MinOrderValue" => global::ReactiveUI.CompatibleBinding.BindNested(source, global::ReactiveUI.CompatibleBinding.ObserveHost<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(target, "TicketData", static host => host.TicketData), static value => value, static (host, value) => host.MinOrderValue = value, static host => host.MinOrderValue, "x => x.TicketData.MinOrderValue"),
                _ => throw new global::System.InvalidOperationException( "No generated BindTo matches the selector." ),
            };
    }

    /// <summary>
    /// Binds booleans to the two order-flag properties on the TicketData child of TicketsViewModel.
    /// </summary>
    internal static global::System.IDisposable BindTo(
            this global::System.IObservable<bool> source,
            global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel target,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, bool>> property,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property))] string expression = "" )
    {
        global::System.ArgumentNullException.ThrowIfNull(source);
        global::System.ArgumentNullException.ThrowIfNull(target);
        global::System.ArgumentNullException.ThrowIfNull(property);
        // The IsPostOnlySupported arm writes through the static
        // TicketDataViewModel.__SWBindingSet_IsPostOnlySupported helper instead of a property
        // assignment, while IsReduceOnlySupported is assigned directly; in both arms the getter
        // reads the property itself.
        return expression switch
            {
                "x => x.TicketData.IsReduceOnlySupported" => global::ReactiveUI.CompatibleBinding.BindNested(source, global::ReactiveUI.CompatibleBinding.ObserveHost<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(target, "TicketData", static host => host.TicketData), static value => value, static (host, value) => host.IsReduceOnlySupported = value, static host => host.IsReduceOnlySupported, "x => x.TicketData.IsReduceOnlySupported"),
                "x => x.TicketData.IsPostOnlySupported" => global::ReactiveUI.CompatibleBinding.BindNested(source, global::ReactiveUI.CompatibleBinding.ObserveHost<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketsViewModel, global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel>(target, "TicketData", static host => host.TicketData), static value => value, static (host, value) => global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TicketDataViewModel.__SWBindingSet_IsPostOnlySupported(host, value), static host => host.IsPostOnlySupported, "x => x.TicketData.IsPostOnlySupported"),
                _ => throw new global::System.InvalidOperationException( "No generated BindTo matches the selector." ),
            };
    }

    /// <summary>
    /// Binds a string stream to TradeText on TradeTicketViewModel, the only selector this overload
    /// accepts.
    /// </summary>
    internal static global::System.IDisposable BindTo(
            this global::System.IObservable<string> source,
            global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel target,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel, string>> property,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property))] string expression = "" )
    {
        global::System.ArgumentNullException.ThrowIfNull(source);
        global::System.ArgumentNullException.ThrowIfNull(target);
        global::System.ArgumentNullException.ThrowIfNull(property);
        return expression switch
            {
                "x => x.TradeText" => global::ReactiveUI.CompatibleBinding.Bind(source, target, static value => value, static (host, value) => host.TradeText = value, static host => host.TradeText, "x => x.TradeText"),
                _ => throw new global::System.InvalidOperationException( "No generated BindTo matches the selector." ),
            };
    }

    /// <summary>
    /// Binds booleans to IsSelectedTicketAlgoTicket on TradeTicketViewModel; any other bool
    /// selector on this target throws.
    /// </summary>
    internal static global::System.IDisposable BindTo(
            this global::System.IObservable<bool> source,
            global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel target,
            global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel, bool>> property,
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property))] string expression = "" )
    {
        global::System.ArgumentNullException.ThrowIfNull(source);
        global::System.ArgumentNullException.ThrowIfNull(target);
        global::System.ArgumentNullException.ThrowIfNull(property);
        // Like IsPostOnlySupported, this value is written through a static __SWBindingSet_ helper
        // on the view model type rather than by assignment.
        return expression switch
            {
                "x => x.IsSelectedTicketAlgoTicket" => global::ReactiveUI.CompatibleBinding.Bind(source, target, static value => value, static (host, value) => global::MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel.__SWBindingSet_IsSelectedTicketAlgoTicket(host, value), static host => host.IsSelectedTicketAlgoTicket, "x => x.IsSelectedTicketAlgoTicket"),
                _ => throw new global::System.InvalidOperationException( "No generated BindTo matches the selector." ),
            };
    }
}
