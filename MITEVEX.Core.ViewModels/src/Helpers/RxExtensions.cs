/*
 * Extensions that move observable work onto the UI thread through PlatformServices.Dispatcher.
 * DoOnUi posts each item's side effect to the dispatcher without waiting for it, and passes the
 * item on downstream on the source's own thread. ObserveOnUi posts every notification, errors and
 * completion included, at Background priority.
 */
using System;
using System.Reactive.Linq;
using MITEVEX.Core.ViewModels.Services.Platform;

namespace MITEVEX.Core.ViewModels.Helpers;

public static class RxExtensions
{
    public static IObservable<TSource> DoOnUi<TSource>(this IObservable<TSource> source, Action<TSource> onNext)
    {
        // 1. Validation
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (onNext == null) throw new ArgumentNullException(nameof(onNext));

        // 2. Use the native Do operator
        return source.Do(x =>
        {
            // 3. Dispatch to UI thread
            PlatformServices.Dispatcher.Post(() => onNext(x));
        });
    }

    public static IObservable<TSource> ObserveOnUi<TSource>(this IObservable<TSource> source)
    {
        return Observable.Create<TSource>(observer =>
        {
            // The source subscription is returned as the subscription of the created observable,
            // so disposing it unsubscribes from the source.
            return source.Subscribe(
                item => PlatformServices.Dispatcher.Post(() => observer.OnNext(item), UiDispatcherPriority.Background),
                ex => PlatformServices.Dispatcher.Post(() => observer.OnError(ex), UiDispatcherPriority.Background),
                () => PlatformServices.Dispatcher.Post(observer.OnCompleted, UiDispatcherPriority.Background));
        });
    }
}
