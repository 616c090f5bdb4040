/*
 * Sets sentiment pseudo-classes on a control from a bound value, so that styles can select on
 * them. The abstract base maps SentimentBasedOnValue to a Sentiment through GetSentiment, which
 * each subclass supplies for its own value type, and turns the result into five pseudo-classes. It
 * recomputes when the bound value changes and also on any property change of the control itself.
 * Both subscriptions are added to the disposables passed to OnAttached, so they end when those are
 * disposed.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using Avalonia;
using MITEVEX.Core.Views.Behaviors;
using Avalonia.Controls;
using MITEVEX.Utilities;
using VirtualGrid.Common;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities.Algos;
using VirtualGrid.Avalonia.Behaviors;

namespace MITEVEX.Views.Behaviors;

public abstract class SentimentBehavior<T> : LegacyDisposingBehavior<Control>
{
    public static readonly StyledProperty<T?> SentimentBasedOnValueProperty =
        AvaloniaProperty.Register<SentimentBehavior<T>, T?>(nameof(SentimentBasedOnValue));

    public T? SentimentBasedOnValue
    {
        get => GetValue(SentimentBasedOnValueProperty);
        set => SetValue(SentimentBasedOnValueProperty, value);
    }

    protected override void OnAttached(CompositeDisposable disposables)
    {
        if (AssociatedObject == null) return;

        AssociatedObject.PropertyChanged += AssociatedObjectOnPropertyChanged;
        // Unhooks the handler when the behavior's disposables are disposed.
        Disposable.Create(() => { AssociatedObject!.PropertyChanged -= AssociatedObjectOnPropertyChanged; }).DisposeWith(disposables);
        // GetObservable emits the current value on subscription, so the classes are set once at
        // attach and again on each change; the handler ignores its arguments, which is why null
        // event args are passed.
        this.GetObservable(SentimentBasedOnValueProperty)
            .Subscribe(_ => AssociatedObjectOnPropertyChanged(this, null!))
            .DisposeWith(disposables);
    }

    private void AssociatedObjectOnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        var sentiment = GetSentiment(SentimentBasedOnValue);

        IPseudoClasses? associatedObjectClasses = AssociatedObject?.Classes;
        if(associatedObjectClasses != null)
        {
            // The sign of the enum's numeric value picks positive or negative, and a magnitude of
            // 1 or 2 picks low or high. A value of -1 gets negative and low, while magnitudes
            // beyond 2 get neither low nor high.
            associatedObjectClasses.Set(":sentiment-positive", (int)sentiment > 0);
            associatedObjectClasses.Set(":sentiment-negative", (int)sentiment < 0);
            associatedObjectClasses.Set(":sentiment-neutral", sentiment == Sentiment.Neutral);
            associatedObjectClasses.Set(":sentiment-low", (int)sentiment is -1 or 1);
            associatedObjectClasses.Set(":sentiment-high", (int)sentiment is - 2 or 2);
        }
    }

    protected abstract Sentiment GetSentiment(T? value);
}

public class SentimentBehavior : SentimentBehavior<Sentiment>
{
    protected override Sentiment GetSentiment(Sentiment value)
    {
        return value;
    }
}

/// <summary>
/// Buy and Sell map to positive and negative; any other value is Neutral.
/// </summary>
public class BuySellSentimentBehavior : SentimentBehavior<BuySell>
{
    protected override Sentiment GetSentiment(BuySell value)
    {
        return value switch
        {
            BuySell.Buy => Sentiment.Positive,
            BuySell.Sell => Sentiment.Negative,
            _ => Sentiment.Neutral
        };
    }
}

public class OrderSideSentimentBehavior : SentimentBehavior<OrderSide>
{
    protected override Sentiment GetSentiment(OrderSide value)
    {
        // Order sides are first reduced to buy or sell, then mapped the same way as in
        // BuySellSentimentBehavior.
        var buySell = ExchangeUtils.GetBuySellFromOrderSide(value);
        return buySell switch
        {
            BuySell.Buy => Sentiment.Positive,
            BuySell.Sell => Sentiment.Negative,
            _ => Sentiment.Neutral
        };
    }
}

public class DecimalSentimentBehavior : SentimentBehavior<decimal?>
{
    /// <summary>
    /// Defaults to true, where a rise reads as positive.
    /// </summary>
    public static readonly StyledProperty<bool> PositiveIsGoodProperty =
            AvaloniaProperty.Register<DecimalSentimentBehavior, bool>(nameof(PositiveIsGoodValue), true);

    public bool PositiveIsGoodValue
    {
        get => GetValue(PositiveIsGoodProperty);
        set => SetValue(PositiveIsGoodProperty, value);
    }

    protected override Sentiment GetSentiment(decimal? value)
    {
        if(PositiveIsGoodValue)
        {
            // Null matches neither comparison, so it falls through to Neutral like zero; with the
            // default setting, 2.5 gives Positive and -0.1 gives Negative.
            return value switch
            {
                > decimal.Zero => Sentiment.Positive,
                < decimal.Zero => Sentiment.Negative,
                _ => Sentiment.Neutral
            };
        }

        // Inverted scale for values where a rise is bad: -5 becomes Positive, 5 becomes
        // Negative.
        return value switch
        {
            > decimal.Zero => Sentiment.Negative,
            < decimal.Zero => Sentiment.Positive,
            _ => Sentiment.Neutral
        };
    }
}

public class AlgoButtonTextSentimentBehavior : SentimentBehavior<AlgoButtonText?>
{
    protected override Sentiment GetSentiment(AlgoButtonText? value)
    {
        // Pause and StopToPause share the weaker negative sentiment; null or any other value is
        // Neutral.
        return value switch
        {
            AlgoButtonText.Play => Sentiment.Positive,
            AlgoButtonText.Stop => Sentiment.Negative,
            AlgoButtonText.Pause => Sentiment.NegativeLow,
            AlgoButtonText.StopToPause => Sentiment.NegativeLow,
            _ => Sentiment.Neutral
        };
    }
}
