/*
 * Extension methods that bind an observable of string or bool to one named property on a specific
 * ticket view model type. Each overload first checks its three arguments for null. It then
 * compares the selector's source text, captured by CallerArgumentExpression, against the single
 * selector it supports. On a match it builds a ReactiveUI.CompatibleBinding with an identity
 * conversion, a static setter that calls a __SWBindingSet_ helper, and a getter reading the
 * current value. Any other selector text throws InvalidOperationException, so the expression tree
 * itself is never evaluated. The compiler picks an overload by the source element type and the
 * target's static type.
 */
using System;
using System.Linq.Expressions;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

internal static class StackWichGeneratedBindings
{
    /// <summary>
    /// Supports only Aggression; its setter helper lives on BusyBastardTicketViewModel itself
    /// rather than on TicketViewModelBase.
    /// </summary>
    internal static IDisposable BindTo(this IObservable<string> source, BusyBastardTicketViewModel target, Expression<Func<BusyBastardTicketViewModel, string>> property, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property))] string expression = "")
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        // The selector must be non-null even though only its captured text is inspected.
        ArgumentNullException.ThrowIfNull(property);

        // Plain string equality, so the text must match exactly: a call written as y =>
        // y.Aggression, or with different spacing, fails here and throws below. A caller that
        // passes expression explicitly bypasses the captured text.
        if (expression == "x => x.Aggression")
        {
            // The value => value conversion passes items through unchanged because source and
            // property types match, and the last argument names the bound property.
            return ReactiveUI.CompatibleBinding.Bind<string, BusyBastardTicketViewModel, string>(source, target, value => value, static (host, value) =>
            {
                BusyBastardTicketViewModel.__SWBindingSet_Aggression(host, value);
            }, static host => host.Aggression, "x => x.Aggression");
        }

        // Reached for every selector text other than the one above.
        throw new InvalidOperationException("No generated BindTo matches the selector.");
    }

    /// <summary>
    /// Binds TradeText through the setter helper on TicketViewModelBase, which the Market and Algo
    /// overloads share.
    /// </summary>
    internal static IDisposable BindTo(this IObservable<string> source, LimitOrderTicketViewModel target, Expression<Func<LimitOrderTicketViewModel, string>> property, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property))] string expression = "")
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);

        if (expression == "x => x.TradeText")
        {
            return ReactiveUI.CompatibleBinding.Bind<string, LimitOrderTicketViewModel, string>(source, target, value => value, static (host, value) =>
            {
                TicketViewModelBase.__SWBindingSet_TradeText(host, value);
            }, static host => host.TradeText, "x => x.TradeText");
        }

        throw new InvalidOperationException("No generated BindTo matches the selector.");
    }

    /// <summary>
    /// Same TradeText binding as the limit-order overload, chosen when the target's static type is
    /// MarketOrderTicketViewModel.
    /// </summary>
    internal static IDisposable BindTo(this IObservable<string> source, MarketOrderTicketViewModel target, Expression<Func<MarketOrderTicketViewModel, string>> property, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property))] string expression = "")
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);

        if (expression == "x => x.TradeText")
        {
            return ReactiveUI.CompatibleBinding.Bind<string, MarketOrderTicketViewModel, string>(source, target, value => value, static (host, value) =>
            {
                TicketViewModelBase.__SWBindingSet_TradeText(host, value);
            }, static host => host.TradeText, "x => x.TradeText");
        }

        throw new InvalidOperationException("No generated BindTo matches the selector.");
    }

    /// <summary>
    /// Chosen for a bool source whose target is statically typed as OrderTicketViewModelBase, and
    /// supports only IsTicketEnabledForUserOnExchange.
    /// </summary>
    internal static IDisposable BindTo(this IObservable<bool> source, OrderTicketViewModelBase target, Expression<Func<OrderTicketViewModelBase, bool>> property, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property))] string expression = "")
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);

        if (expression == "x => x.IsTicketEnabledForUserOnExchange")
        {
            return ReactiveUI.CompatibleBinding.Bind<bool, OrderTicketViewModelBase, bool>(source, target, value => value, static (host, value) =>
            {
                TicketViewModelBase.__SWBindingSet_IsTicketEnabledForUserOnExchange(host, value);
            }, static host => host.IsTicketEnabledForUserOnExchange, "x => x.IsTicketEnabledForUserOnExchange");
        }

        throw new InvalidOperationException("No generated BindTo matches the selector.");
    }

    /// <summary>
    /// Same bool binding as the previous overload, but for targets typed as
    /// AlgoTicketViewModelBase.
    /// </summary>
    internal static IDisposable BindTo(this IObservable<bool> source, AlgoTicketViewModelBase target, Expression<Func<AlgoTicketViewModelBase, bool>> property, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property))] string expression = "")
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);

        if (expression == "x => x.IsTicketEnabledForUserOnExchange")
        {
            return ReactiveUI.CompatibleBinding.Bind<bool, AlgoTicketViewModelBase, bool>(source, target, value => value, static (host, value) =>
            {
                TicketViewModelBase.__SWBindingSet_IsTicketEnabledForUserOnExchange(host, value);
            }, static host => host.IsTicketEnabledForUserOnExchange, "x => x.IsTicketEnabledForUserOnExchange");
        }

        throw new InvalidOperationException("No generated BindTo matches the selector.");
    }

    /// <summary>
    /// String counterpart for algo tickets, binding TradeText; the source element type separates it
    /// from the bool overload above.
    /// </summary>
    internal static IDisposable BindTo(this IObservable<string> source, AlgoTicketViewModelBase target, Expression<Func<AlgoTicketViewModelBase, string>> property, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property))] string expression = "")
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);

        if (expression == "x => x.TradeText")
        {
            return ReactiveUI.CompatibleBinding.Bind<string, AlgoTicketViewModelBase, string>(source, target, value => value, static (host, value) =>
            {
                TicketViewModelBase.__SWBindingSet_TradeText(host, value);
            }, static host => host.TradeText, "x => x.TradeText");
        }

        // Thrown for any selector text other than "x => x.TradeText".
        throw new InvalidOperationException("No generated BindTo matches the selector.");
    }
}
