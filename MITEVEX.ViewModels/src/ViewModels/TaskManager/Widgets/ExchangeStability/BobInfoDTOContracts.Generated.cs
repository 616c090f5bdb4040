/*
 * Presents one BobInfoDTO row of a virtualized grid as bindable values. Each time the grid applies
 * a row presentation, ApplyPresentationCore reads the eight projected column values and stores
 * them in properties that only this class can set. Each property has an Observe method that
 * returns an observable over it. The column descriptors are read once from BobInfoDTOGridMetaData
 * into static fields and shared by every row instance.
 */
using System;
using System.Linq.Expressions;
using ReactiveUI;
using ReactiveUI.Binding.Observables;
using MITEVEX.Models.DTO.Public;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability
{
    /// <summary>
    /// Rows are keyed by int, the same key type as the BobInfoDTO source cache in
    /// ExchangeStabilityNannyViewModel that feeds this grid.
    /// </summary>
    public sealed class BobInfoDTOViewModel : VirtualizedRowViewModel<BobInfoDTO, int>
    {
        /// <summary>
        /// Current Id
        /// </summary>
        public int Id { get; private set; }
        
        /// <summary>
        /// Observe Id
        /// </summary>
        public IObservable<int> ObserveId() => new PropertyObservable<int>(this, nameof(Id), static source => ((BobInfoDTOViewModel)source).Id, true);
        /// <summary>
        /// Current ExchangeName
        /// </summary>
        public ExchangeName? ExchangeName { get; private set; }
        
        /// <summary>
        /// Observe ExchangeName
        /// </summary>
        public IObservable<ExchangeName?> ObserveExchangeName() => new PropertyObservable<ExchangeName?>(this, nameof(ExchangeName), static source => ((BobInfoDTOViewModel)source).ExchangeName, true);
        /// <summary>
        /// Current Site
        /// </summary>
        public ExchangeSite? Site { get; private set; }
        
        /// <summary>
        /// Observe Site
        /// </summary>
        public IObservable<ExchangeSite?> ObserveSite() => new PropertyObservable<ExchangeSite?>(this, nameof(Site), static source => ((BobInfoDTOViewModel)source).Site, true);
        /// <summary>
        /// Current PublicDataIsStable
        /// </summary>
        public bool? PublicDataIsStable { get; private set; }
        
        /// <summary>
        /// Observe PublicDataIsStable
        /// </summary>
        public IObservable<bool?> ObservePublicDataIsStable() => new PropertyObservable<bool?>(this, nameof(PublicDataIsStable), static source => ((BobInfoDTOViewModel)source).PublicDataIsStable, true);
        /// <summary>
        /// Current PublicRestDataIsStable
        /// </summary>
        public bool? PublicRestDataIsStable { get; private set; }
        
        /// <summary>
        /// Observe PublicRestDataIsStable
        /// </summary>
        public IObservable<bool?> ObservePublicRestDataIsStable() => new PropertyObservable<bool?>(this, nameof(PublicRestDataIsStable), static source => ((BobInfoDTOViewModel)source).PublicRestDataIsStable, true);
        /// <summary>
        /// Current PublicSocketDataIsStable
        /// </summary>
        public bool? PublicSocketDataIsStable { get; private set; }
        
        /// <summary>
        /// Observe PublicSocketDataIsStable
        /// </summary>
        public IObservable<bool?> ObservePublicSocketDataIsStable() => new PropertyObservable<bool?>(this, nameof(PublicSocketDataIsStable), static source => ((BobInfoDTOViewModel)source).PublicSocketDataIsStable, true);
        /// <summary>
        /// Current PublicRestDataStabilityChangedUTC
        /// </summary>
        public DateTime? PublicRestDataStabilityChangedUTC { get; private set; }
        
        /// <summary>
        /// Observe PublicRestDataStabilityChangedUTC
        /// </summary>
        public IObservable<DateTime?> ObservePublicRestDataStabilityChangedUTC() => new PropertyObservable<DateTime?>(this, nameof(PublicRestDataStabilityChangedUTC), static source => ((BobInfoDTOViewModel)source).PublicRestDataStabilityChangedUTC, true);
        /// <summary>
        /// Current PublicSocketDataStabilityChangedUTC
        /// </summary>
        public DateTime? PublicSocketDataStabilityChangedUTC { get; private set; }
        
        /// <summary>
        /// Observe PublicSocketDataStabilityChangedUTC
        /// </summary>
        public IObservable<DateTime?> ObservePublicSocketDataStabilityChangedUTC() => new PropertyObservable<DateTime?>(this, nameof(PublicSocketDataStabilityChangedUTC), static source => ((BobInfoDTOViewModel)source).PublicSocketDataStabilityChangedUTC, true);
        
        /// <summary>
        /// Static, so each column is looked up from the metadata once per type rather than once per
        /// row or per update; each field's third type argument equals the type its property
        /// requests from GetProjectedValue.
        /// </summary>
        private static readonly DisplayColumn<BobInfoDTO, int, int> __IdColumn = BobInfoDTOGridMetaData.Columns.Id;
        private static readonly DisplayColumn<BobInfoDTO, int, ExchangeName?> __ExchangeNameColumn = BobInfoDTOGridMetaData.Columns.ExchangeName;
        private static readonly DisplayColumn<BobInfoDTO, int, ExchangeSite?> __SiteColumn = BobInfoDTOGridMetaData.Columns.Site;
        /// <summary>
        /// The three stability flags are nullable, so a row can hold no value for them as well as
        /// true or false.
        /// </summary>
        private static readonly DisplayColumn<BobInfoDTO, int, bool?> __PublicDataIsStableColumn = BobInfoDTOGridMetaData.Columns.PublicDataIsStable;
        private static readonly DisplayColumn<BobInfoDTO, int, bool?> __PublicRestDataIsStableColumn = BobInfoDTOGridMetaData.Columns.PublicRestDataIsStable;
        private static readonly DisplayColumn<BobInfoDTO, int, bool?> __PublicSocketDataIsStableColumn = BobInfoDTOGridMetaData.Columns.PublicSocketDataIsStable;
        /// <summary>
        /// The two change timestamps are nullable DateTime values whose names mark them as UTC;
        /// they are stored exactly as projected, with no conversion in this class.
        /// </summary>
        private static readonly DisplayColumn<BobInfoDTO, int, DateTime?> __PublicRestDataStabilityChangedUTCColumn = BobInfoDTOGridMetaData.Columns.PublicRestDataStabilityChangedUTC;
        private static readonly DisplayColumn<BobInfoDTO, int, DateTime?> __PublicSocketDataStabilityChangedUTCColumn = BobInfoDTOGridMetaData.Columns.PublicSocketDataStabilityChangedUTC;
        /// <summary>
        /// Called with a new projection for this row; replacedInstance is forwarded unchanged to
        /// the base implementation and is not otherwise used here.
        /// </summary>
        protected override void ApplyPresentationCore(RowPresentation<BobInfoDTO, int> projection, bool replacedInstance)
        {
            // The base implementation runs first, and then every property is overwritten from the
            // same projection, so after this method all eight values come from one presentation.
            base.ApplyPresentationCore(projection, replacedInstance);
            // Id is the only non-nullable value of the eight, matching the grid's int key type.
            Id = projection.GetProjectedValue<int>(__IdColumn);
            ExchangeName = projection.GetProjectedValue<ExchangeName?>(__ExchangeNameColumn);
            Site = projection.GetProjectedValue<ExchangeSite?>(__SiteColumn);
            PublicDataIsStable = projection.GetProjectedValue<bool?>(__PublicDataIsStableColumn);
            PublicRestDataIsStable = projection.GetProjectedValue<bool?>(__PublicRestDataIsStableColumn);
            PublicSocketDataIsStable = projection.GetProjectedValue<bool?>(__PublicSocketDataIsStableColumn);
            PublicRestDataStabilityChangedUTC = projection.GetProjectedValue<DateTime?>(__PublicRestDataStabilityChangedUTCColumn);
            // Nothing is kept from an earlier call; a later presentation replaces every value,
            // with null wherever the projection yields null.
            PublicSocketDataStabilityChangedUTC = projection.GetProjectedValue<DateTime?>(__PublicSocketDataStabilityChangedUTCColumn);
        }
    }
}
