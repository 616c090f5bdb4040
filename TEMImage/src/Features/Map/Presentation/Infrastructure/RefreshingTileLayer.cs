namespace TEMImage.Features.Map.Presentation.Infrastructure;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

using BruTile;

using Mapsui;
using Mapsui.Layers;
using Mapsui.Tiling.Fetcher;
using Mapsui.Tiling.Layers;
using Mapsui.Tiling.Rendering;

/// <summary>
///     A <see cref="TileLayer" /> that serves tiles from a <see cref="BasemapTileStore" /> and swaps in
///     fresher imagery for tiles already on screen, instead of clearing and refetching them.
/// </summary>
/// <remarks>
///     Each fetched tile gets a <see cref="TileSlot" />; <see cref="GetFeatures" /> maps the feature
///     held by the base layer to the slot's current <see cref="Mapsui.Layers.RasterFeature" />, so
///     <see cref="TileUpdated" /> can replace the image of a visible tile in place. When no live slot
///     exists for an updated visible tile, a new fetch is requested for the current viewport.
/// </remarks>
internal sealed class RefreshingTileLayer : TileLayer {
    private readonly BasemapTileStore _store;
    private readonly TileView _view;

    private FetchInfo? _fetchInfo;
    private volatile bool _disposed;

    /// <summary>
    /// Replaced as a whole array and read through Volatile, so readers on other threads see either
    /// the old or the new set, never a half-filled one.
    /// </summary>
    private TileInfo[] _visible = [];

    internal RefreshingTileLayer(BasemapTileStore store, HttpClient httpClient)
        : this(store, new TileView(store), httpClient) {
    }

    private RefreshingTileLayer(
        BasemapTileStore store, TileView view, HttpClient httpClient
    ) : base(
        new StoreTileSource(store),
        200,
        300,
        null,
        null,
        -1,
        -1,
        view.FetchAsync,
        httpClient
    ) {
        _store = store;
        _view = view;

        // Registers with the store so it can call TileUpdated when fresher bytes for a tile
        // arrive.
        store.Register(this);
    }

    internal bool IsDisposed => _disposed;

    /// <summary>
    /// Empty while the layer is disabled or disposed, so TileUpdated then never triggers a refetch.
    /// </summary>
    internal IReadOnlyList<TileInfo> VisibleTiles {
        get {
            if (!Enabled || _disposed) {
                return [];
            }

            return Volatile.Read(ref _visible);
        }
    }

    public override void ViewportChanged(FetchInfo fetchInfo) {
        if (_disposed) {
            return;
        }

        // Kept so TileUpdated can replay the last viewport when a visible tile has no live slot.
        Volatile.Write(ref _fetchInfo, fetchInfo);
        MRect extent = fetchInfo.Extent;

        // A zero or negative resolution gives no usable level, so the previous visible set is
        // kept.
        if (fetchInfo.Resolution > 0) {
            int level = Utilities.GetNearestLevel(_store.Schema.Resolutions, fetchInfo.Resolution);
            TileInfo[] visibleInfos = _store.Schema
                            .GetTileInfos(new Extent(extent.MinX, extent.MinY, extent.MaxX, extent.MaxY), level)
                            .Take(256)
                            .ToArray();
            Volatile.Write(ref _visible, visibleInfos);
        }

        base.ViewportChanged(fetchInfo);
    }

    public override IEnumerable<IFeature> GetFeatures(MRect extent, double resolution) {
        // The base layer caches the first feature the fetcher returned; swapping in the slot's
        // current feature is what makes in-place updates show without clearing the cache.
        return base.GetFeatures(extent, resolution).Select(feature => {
            if (_view.Features.TryGetValue(feature, out TileSlot? slot)) {
                IFeature? current = slot.Current;

                return current ?? feature;
            }

            return feature;
        });
    }

    internal void TileUpdated(TileInfo tile, byte[] bytes) {
        if (_disposed) {
            return;
        }

        bool updatedInPlace = false;

        // The slot is held weakly, so once the base layer drops the tile's feature the slot can be
        // collected and this falls through to a refetch.
        if (_view.Slots.TryGetValue(tile.Index, out WeakReference<TileSlot>? weak)
         && weak.TryGetTarget(out TileSlot? slot)
         && slot.Current != null) {
            slot.Update(bytes);
            updatedInPlace = true;
        }

        // Tiles off screen are not refetched or redrawn; an in-place update above still lands for
        // when they come back.
        if (!VisibleTiles.Any(visible => visible.Index.Equals(tile.Index))) {
            return;
        }

        if (!updatedInPlace) {
            FetchInfo? fetchInfo = Volatile.Read(ref _fetchInfo);

            if (fetchInfo != null) {
                // Goes through the fetcher rather than just calling DataHasChanged (which only asks
                // Mapsui to redraw what it already has) - needed when the updated tile is no longer
                // held as an in-place slot, otherwise it'd stay stale until the viewport changes.
                base.ViewportChanged(fetchInfo);
                OnFetchRequested();
            }
        }

        DataHasChanged();
    }

    protected override void Dispose(bool disposing) {
        // Set before disposing the base so concurrent ViewportChanged and TileUpdated calls stop
        // touching the base layer.
        _disposed = true;
        base.Dispose(disposing);
    }

    /// <summary>
    ///     A local <see cref="ITileSource" /> that delegates schema, name and tile bytes to the
    ///     <see cref="BasemapTileStore" />.
    /// </summary>
    private sealed class StoreTileSource : ILocalTileSource {
        private readonly BasemapTileStore _store;

        public StoreTileSource(BasemapTileStore store) {
            _store = store;
        }

        public ITileSchema Schema => _store.Schema;
        public string Name => _store.Name;
        public Attribution Attribution {
            get;
        }
        public Task<byte[]?> GetTileAsync(TileInfo tileInfo) {
            return _store.GetTileAsync(tileInfo);
        }
    }

    /// <summary>
    ///     Holds the current <see cref="RasterFeature" /> for one fetched tile; the feature is set once
    ///     when the tile's first image arrives and can be replaced with newer imagery afterwards.
    /// </summary>
    private sealed class TileSlot {
        private readonly MRect _extent;
        private RasterFeature? _current;

        public TileSlot(MRect extent) {
            _extent = extent;
        }

        public RasterFeature? Current => Volatile.Read(ref _current);

        /// <summary>
        /// CompareExchange against null keeps the first image; an Update that won the race is not
        /// overwritten by the initial fetch.
        /// </summary>
        public void Initialize(byte[] bytes) {
            Interlocked.CompareExchange(
                ref _current, new RasterFeature(new MRaster(bytes, _extent)), null
            );
        }

        public void Update(byte[] bytes) {
            Interlocked.Exchange(ref _current, new RasterFeature(new MRaster(bytes, _extent)));
        }
    }

    /// <summary>
    ///     The tile fetcher this layer hands to its base class, plus the bookkeeping that lets
    ///     later updates find the right slot: a <see cref="ConditionalWeakTable{TKey,TValue}" /> keyed
    ///     by the <see cref="IFeature" /> the fetcher returned, and a
    ///     <see cref="ConcurrentDictionary{TKey, TValue}" /> of weak references keyed by tile index so
    ///     <see cref="RefreshingTileLayer.TileUpdated" /> can find the latest slot for a tile.
    /// </summary>
    private sealed class TileView {
        private readonly BasemapTileStore _store;

        public readonly ConditionalWeakTable<IFeature, TileSlot> Features = new();

        public readonly ConcurrentDictionary<TileIndex, WeakReference<TileSlot>> Slots = new();

        public TileView(BasemapTileStore store) {
            _store = store;
        }

        public async Task<IFeature?> FetchAsync(TileInfo tile) {
            Extent e = tile.Extent;
            var slot = new TileSlot(new MRect(e.MinX, e.MinY, e.MaxX, e.MaxY));
            // Registered before the await, so an update arriving mid-fetch finds the index, though
            // it is skipped until Current is set. A later fetch for the same index replaces this
            // entry.
            Slots[tile.Index] = new WeakReference<TileSlot>(slot);
            byte[]? bytes = await _store.GetTileAsync(tile).ConfigureAwait(false);

            // No bytes means no feature, and the slot stays unreachable from Features, so it can
            // be collected.
            if (bytes == null) {
                return null;
            }

            slot.Initialize(bytes);
            RasterFeature feature = slot.Current!;
            // Keyed by the feature object itself so GetFeatures can map the base layer's cached
            // feature back to its slot; the table does not keep the feature alive.
            Features.AddOrUpdate(feature, slot);

            // Prune dead weak references periodically so the dictionary doesn't keep
            // growing with empty entries over a long session.
            if (Slots.Count > 1024) {
                // ConcurrentDictionary allows removal while enumerating; entries added meanwhile
                // may or may not be seen.
                foreach (KeyValuePair<TileIndex, WeakReference<TileSlot>> entry in Slots) {
                    if (!entry.Value.TryGetTarget(out _)) {
                        Slots.TryRemove(entry.Key, out _);
                    }
                }
            }

            return feature;
        }
    }
}
