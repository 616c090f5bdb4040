/*
 * Turns an observable collection's element count into an observable sequence. Each subscriber gets
 * the current count at once and again after every CollectionChanged event. Both public overloads
 * share one core that takes the collection and a count reader.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace ReactiveUI
{
    public static class CollectionObservationExtensions
    {
        public static IObservable<int> ObserveCount<T>(this ObservableCollection<T> source)
        {
            ArgumentNullException.ThrowIfNull(source);
            return ObserveCountCore(source, () => source.Count);
        }

        public static IObservable<int> ObserveCount<T>(this ReadOnlyObservableCollection<T> source)
        {
            ArgumentNullException.ThrowIfNull(source);
            return ObserveCountCore(source, () => source.Count);
        }

        private static IObservable<int> ObserveCountCore(INotifyCollectionChanged source, Func<int> getCount)
        {
            return Observable.Create<int>(observer =>
            {
                // The first value is sent before any handler is attached, so a subscriber has a
                // count even if the collection never changes.
                observer.OnNext(getCount());

                NotifyCollectionChangedEventHandler handler = (_, _) => observer.OnNext(getCount());
                source.CollectionChanged += handler;

                // Disposing detaches only this subscription's handler.
                return Disposable.Create(() => source.CollectionChanged -= handler);
            });
        }
    }
}
