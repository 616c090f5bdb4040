/*
 * Keeps a keyed cache of models and projects it into a cache of view models that is observed on
 * the UI scheduler. A view model is created per key and, when its model changes, is either rebuilt
 * or updated in place. Callers push models in through the add, remove, delta and snapshot methods,
 * which all write to the one source cache. Every downstream stream, including the optional
 * time-batched one and any filtered stream, derives from that cache. Consumers read view models
 * through Source, Items, key lookups or a bound read-only collection.
 */
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using ReactiveUI;
using MITEVEX.Models.UIModels.Watchlist;
using MITEVEX.Models.UIModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.Services
{
    public class ViewModelProvider<TViewModel, TModel, TKey> : IDisposable
        where TViewModel : class
    {
        private readonly Func<TModel, TViewModel> _selector;
        private readonly Action<TViewModel, TModel>? _updater;
        private readonly SourceCache<TModel, TKey> _sourceCache;
        private readonly IObservableCache<TViewModel, TKey> _viewModelCache;
        private readonly IObservable<IChangeSet<TModel, TKey>> _observable;

        public ViewModelProvider(
            Func<TModel, TKey> keySelector,
            Func<TModel, TViewModel> selector,
            Action<TViewModel, TModel>? updater, 
            TimeSpan? batchInterval = default)
        {
            _selector = selector;
            _updater = updater;

            _sourceCache = new SourceCache<TModel, TKey>(keySelector);

            IObservable<IChangeSet<TModel, TKey>> observable = _sourceCache.Connect();

            // With a batch interval, changes are buffered for that span and EnsureUniqueKeys
            // merges several changes to one key into one, so a model updated three times within
            // the interval reaches the view models once.
            if (batchInterval.HasValue)
            {
                observable = observable
                    .Batch(batchInterval.Value)
                    .EnsureUniqueKeys();
            }

            _observable = observable;

            // Without an updater, each model update makes a fresh view model from the selector;
            // with one, the existing view model is kept and the updater applies the new model to
            // it. DisposeMany disposes view models as they are removed or replaced.
            if (updater == null)
            {
                _viewModelCache = observable
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Transform(selector)
                    .DisposeMany()
                    .AsObservableCache();
            }
            else
            {
                _viewModelCache = observable
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .TransformWithInlineUpdate(
                        selector,
                        updater)
                    .DisposeMany()
                    .AsObservableCache();
            }

            Source = _viewModelCache.Connect();
         }

        /// <summary>
        /// Builds a separate pipeline from the same source, so its view models are distinct
        /// instances from those in Items. FilterImmutable checks the predicate only when a model is
        /// added or updated.
        /// </summary>
        public IObservable<IChangeSet<TViewModel, TKey>> GetFilteredStream(Func<TModel, bool> predicate)
        {
            if (_updater == null)
            {
                return _observable
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .FilterImmutable(predicate)
                    .Transform(_selector)
                    .DisposeMany();
            }
            else
            {
                return _observable
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .FilterImmutable(predicate)
                    .TransformWithInlineUpdate(
                        _selector,
                        _updater)
                    .DisposeMany();
            }
        }

        public IObservable<IChangeSet<TViewModel, TKey>> Source { get; }
        public IReadOnlyList<TViewModel> Items => _viewModelCache.Items;
        public TViewModel GetViewModel(TKey key)
        {
            var item = _viewModelCache.Lookup(key);
            // Returns null for a missing key, whereas GetModel throws.
            return item.HasValue ? item.Value : default;
        }
        public TModel GetModel(TKey key)
        {
            var item = _sourceCache.Lookup(key);
            if (!item.HasValue)
            {
                throw new KeyNotFoundException();
            }
            return item.Value;
        }

        /// <summary>
        /// The binding lasts until the returned subscription is disposed.
        /// </summary>
        public IDisposable CreateObservableCollection(out ReadOnlyObservableCollection<TViewModel> collection)
        {
            return Source.Bind(out collection).Subscribe();
        }
        public void ProcessDelta(List<TModel> deltas, Func<TModel, bool> predicate)
        {
            // Both steps run in one edit, so subscribers get a single changeset: models passing
            // the predicate are upserted and the rest are removed.
            BatchEdit(cache =>
            {
                cache.AddOrUpdate(deltas.Where(predicate));
                cache.Remove(deltas.Where(x => !predicate(x)));
            });
        }
        public void BatchEdit(Action<ISourceUpdater<TModel, TKey>> editAction)
        {
            _sourceCache.Edit(editAction);
        }
        public void AddOrUpdate(TModel item)
        {
            _sourceCache.AddOrUpdate(item);
        }
        public void AddOrUpdate(IEnumerable<TModel> item)
        {
            _sourceCache.AddOrUpdate(item);
        }

        public void ProcessSnapshot(IEnumerable<TModel> snapshot, Func<TModel, bool> predicate)
        {
            ProcessSnapshot(snapshot.Where(predicate));
        }
        /// <summary>
        /// Reconciles the cache with the snapshot. With keys {1,2,3} and snapshot items keyed
        /// {2,4}, 2 is updated, 4 is added, and 1 and 3 are removed. Each upsert is its own edit,
        /// so subscribers see one changeset per item before the removals.
        /// </summary>
        public void ProcessSnapshot(IEnumerable<TModel> snapshot)
        {
            var itemsToRemove = _sourceCache.Keys.ToList();

            foreach(var item in snapshot)
            {
                _sourceCache.AddOrUpdate(item);
                itemsToRemove.Remove(_sourceCache.KeySelector(item));
            }
            _sourceCache.RemoveKeys(itemsToRemove);
        }
        public void Remove(TModel item)
        {
            _sourceCache.Remove(item);
        }
        public void Remove(IEnumerable<TModel> item)
        {
            _sourceCache.Remove(item);
        }
        public void RemoveKeys(List<TKey> itemsToRemove)
        {
            _sourceCache.RemoveKeys(itemsToRemove);
        }

        public void Clear()
        {
            _sourceCache.Clear();
        }
        public virtual void Dispose()
        {
            _sourceCache.Dispose();
        }
    }
}
