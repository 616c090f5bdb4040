/*
 * Tracks whether one exchange connection has finished loading, keeping its shared fields in an
 * SWExchangeInfoDTO record and the four per-stream loaded flags as private fields. Most setters go
 * through Set, so IsDirty rises only on a real change. GetDTO copies the record and stamps it with
 * the readiness computed at that moment, which is the only way the loaded flags reach subscribers.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Components.EngineSubWayDataMods
{
    /// <summary>
    /// The loading state of one SWExchange. It is fully loaded and ready once its key is valid,
    /// balances, positions, orders and fills have arrived and its status is online.
    /// </summary>
    public class SWExchangeInfo
    {
        /// <summary>
        /// Stamped with this node's id, so the info routes as local to its subscribers.
        /// </summary>
        private readonly SWExchangeInfoDTO _dto = new() { NodeIds = NodeIdHelper.Append(string.Empty, MITEVEX.Engine.Settings.EngineStatics.NodeId) };
        /// <summary>
        /// Kept outside the record; subscribers see these only folded into IsFullyLoadedAndReady.
        /// </summary>
        private bool _balancesLoaded;
        private bool _positionsLoaded;
        private bool _ordersLoaded;
        private bool _fillsLoaded;

        public bool IsDirty { get; set; }

        public ApiKeyDTO KeyDTO
        {
            get => _dto.KeyDTO;
            // Unlike the other setters, this one raises IsDirty on every assignment, even when the
            // same key object is assigned again.
            set { _dto.KeyDTO = value; IsDirty = true; }
        }

        public SWExchangeLoadingStatus LoadingStatus
        {
            get => _dto.LoadingStatus;
            set => Set(_dto.LoadingStatus, value, v => _dto.LoadingStatus = v);
        }

        public bool KeyValid
        {
            get => _dto.KeyValid;
            set => Set(_dto.KeyValid, value, v => _dto.KeyValid = v);
        }

        public bool IsDisposed
        {
            get => _dto.IsDisposed;
            set => Set(_dto.IsDisposed, value, v => _dto.IsDisposed = v);
        }

        public bool IsMainAccount
        {
            get => _dto.IsMainAccount;
            set => Set(_dto.IsMainAccount, value, v => _dto.IsMainAccount = v);
        }

        public int ActiveOrdersCount
        {
            get => _dto.ActiveOrdersCount;
            set => Set(_dto.ActiveOrdersCount, value, v => _dto.ActiveOrdersCount = v);
        }

        public int PositionsCount
        {
            get => _dto.PositionsCount;
            set => Set(_dto.PositionsCount, value, v => _dto.PositionsCount = v);
        }

        public bool BalancesLoaded { get => _balancesLoaded; set => Set(_balancesLoaded, value, v => _balancesLoaded = v); }
        public bool PositionsLoaded { get => _positionsLoaded; set => Set(_positionsLoaded, value, v => _positionsLoaded = v); }
        public bool OrdersLoaded { get => _ordersLoaded; set => Set(_ordersLoaded, value, v => _ordersLoaded = v); }
        public bool FillsLoaded { get => _fillsLoaded; set => Set(_fillsLoaded, value, v => _fillsLoaded = v); }

        /// <summary>
        /// Plain auto-properties: changing them raises no IsDirty, and GetDTO copies do not include
        /// them.
        /// </summary>
        public int RemovedCompletedOrdersCount { get; set; }
        public CoinClassification HouseClassification { get; set; }

        public bool IsFullyLoadedAndReady => !IsDisposed && KeyValid && BalancesLoaded && PositionsLoaded && OrdersLoaded && FillsLoaded
            && LoadingStatus == SWExchangeLoadingStatus.Online;

        /// <summary>
        /// Readiness is computed at copy time, so when a loaded flag flips to true the info turns
        /// dirty and the next copy shows the new state.
        /// </summary>
        public SWExchangeInfoDTO GetDTO() => _dto with { IsFullyLoadedAndReady = IsFullyLoadedAndReady };

        /// <summary>
        /// Compares the passed-in current value with the new one using the default comparer, and
        /// only on a difference runs the assign callback and raises IsDirty.
        /// </summary>
        private void Set<T>(T current, T value, Action<T> assign)
        {
            if (!EqualityComparer<T>.Default.Equals(current, value))
            {
                assign(value);
                IsDirty = true;
            }
        }
    }
}
