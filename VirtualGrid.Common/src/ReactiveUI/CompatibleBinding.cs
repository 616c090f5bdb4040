/*
 * Connects an observable of values to a property on a host object. Each value is converted,
 * written through a setter delegate and read back through a getter, and failures are wrapped in
 * TargetInvocationException. Bind targets one fixed host, and BindNested pairs the latest value
 * with the latest non-null host. ObserveHost turns a host property into a sequence that re-reads
 * it on matching PropertyChanged events. Subscribe discards the emitted values and sends errors to
 * HandleError, which logs them with the binding path.
 */
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using Splat;

namespace ReactiveUI
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class CompatibleBinding
    {
        public static IDisposable Bind<TValue, THost, TProperty>(
            IObservable<TValue> source,
            THost host,
            Func<TValue, TProperty> convert,
            Action<THost, TProperty> set,
            Func<THost, TProperty> get,
            string path)
            where THost : class
        {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(host);

            return Subscribe(
                source.Select(value => SetThenGet(host, convert(value), set, get)),
                path);
        }

        /// <summary>
        /// CombineLatest writes only after both streams have emitted, then again whenever either
        /// emits. A host equal to the previous one is skipped, and null hosts are never written to.
        /// </summary>
        public static IDisposable BindNested<TValue, THost, TProperty>(
            IObservable<TValue> source,
            IObservable<THost> hosts,
            Func<TValue, TProperty> convert,
            Action<THost, TProperty> set,
            Func<THost, TProperty> get,
            string path)
            where THost : class
        {
            ArgumentNullException.ThrowIfNull(source);

            return Subscribe(
                source.Select(convert)
                    .CombineLatest(
                        hosts.DistinctUntilChanged(host => (object)host),
                        (value, host) => (value, host))
                    .Where(pair => pair.host is not null)
                    .Select(pair => SetThenGet(pair.host, pair.value, set, get)),
                path);
        }

        public static IObservable<TValue> ObserveHost<THost, TValue>(
            THost host,
            string propertyName,
            Func<THost, TValue> get)
            where THost : class
            where TValue : class
        {
            return Observable.Create<TValue>(observer =>
            {
                // A null host yields a single null value and then completes.
                if (host is null)
                {
                    observer.OnNext(default!);
                    observer.OnCompleted();
                    return Disposable.Empty;
                }

                // A getter failure is sent through OnError, wrapped in TargetInvocationException,
                // rather than thrown out of the event handler.
                void Publish()
                {
                    TValue value;
                    try
                    {
                        value = get(host);
                    }
                    catch (Exception exc)
                    {
                        observer.OnError(new TargetInvocationException(exc));
                        return;
                    }

                    observer.OnNext(value);
                }

                // Without change notifications the property can be read only once, so the sequence
                // emits one value and completes.
                if (host is not INotifyPropertyChanged notifying)
                {
                    Publish();
                    observer.OnCompleted();
                    return Disposable.Empty;
                }

                PropertyChangedEventHandler handler = (_, args) =>
                {
                    // A null or empty property name means every property may have changed, so it
                    // also triggers a re-read.
                    if (string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == propertyName)
                        Publish();
                };

                // The handler is attached before the first read. If that read throws, the handler
                // is removed before rethrowing, so no subscription is left attached.
                notifying.PropertyChanged += handler;
                try
                {
                    Publish();
                }
                catch
                {
                    notifying.PropertyChanged -= handler;
                    throw;
                }

                return Disposable.Create(() => notifying.PropertyChanged -= handler);
            });
        }

        /// <summary>
        /// Returns the value read back after the write, so what is emitted reflects any change the
        /// setter makes. Every exception is wrapped, which gives HandleError an InnerException to
        /// rethrow.
        /// </summary>
        private static TProperty SetThenGet<THost, TProperty>(
            THost host,
            TProperty value,
            Action<THost, TProperty> set,
            Func<THost, TProperty> get)
        {
            try
            {
                set(host, value);
                return get(host);
            }
            catch (Exception exc)
            {
                throw new TargetInvocationException(exc);
            }
        }

        /// <summary>
        /// Errors without an inner exception are only logged. Wrapped ones, such as those from
        /// SetThenGet, are rethrown after logging.
        /// </summary>
        private static void HandleError(Exception error, string path)
        {
            string message = path + " Binding received an Exception!";
            LogHost.Default.Error(error, message);

            if (error.InnerException is not null)
                throw new TargetInvocationException(message, error.InnerException);
        }

        /// <summary>
        /// An error raised synchronously on the subscribing thread before Subscribe returns is held
        /// back, because there is no handle to dispose yet. The subscription is then disposed
        /// before HandleError runs, so a rethrow reaches the caller of Bind.
        /// </summary>
        private static IDisposable Subscribe<T>(IObservable<T> values, string path)
        {
            int subscribingThread = Environment.CurrentManagedThreadId;
            bool subscribing = true;
            Exception? initialError = null;
            IDisposable subscription;

            try
            {
                subscription = values.Subscribe(
                    _ => { },
                    error =>
                    {
                        if (Environment.CurrentManagedThreadId == subscribingThread && subscribing)
                        {
                            initialError = error;
                            return;
                        }

                        HandleError(error, path);
                    });
            }
            finally
            {
                subscribing = false;
            }

            if (initialError is not null)
            {
                subscription.Dispose();
                HandleError(initialError, path);
            }

            return subscription;
        }
    }
}
