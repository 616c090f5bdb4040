/*
 * Defines a grid row view model for historical funding rates, keyed by DateTime. Whenever a row
 * projection is applied, it copies the timestamp, funding rate and funding APR into plain
 * properties. Each property also has a matching observable that reads it by name.
 */
using System;
using ReactiveUI.Binding.Observables;
using MITEVEX.Models.DTO.Public;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding;

public sealed class SWHistoricalFundingRateDTOViewModel : VirtualizedRowViewModel<SWHistoricalFundingRateDTO, DateTime>
{
    /// <summary>
    /// The column descriptors are static, so all rows share a single lookup of the grid metadata.
    /// </summary>
    private static readonly DisplayColumn<SWHistoricalFundingRateDTO, DateTime, DateTime> TimestampUTCColumn =
        SWHistoricalFundingRateGridMetaData.Columns.TimestampUTC;
    private static readonly DisplayColumn<SWHistoricalFundingRateDTO, DateTime, decimal> FundingRateColumn =
        SWHistoricalFundingRateGridMetaData.Columns.FundingRate;
    private static readonly DisplayColumn<SWHistoricalFundingRateDTO, DateTime, decimal> FundingAPRColumn =
        SWHistoricalFundingRateGridMetaData.Columns.FundingAPR;

    public DateTime TimestampUTC { get; private set; }
    public decimal FundingRate { get; private set; }
    public decimal FundingAPR { get; private set; }

    /// <summary>
    /// The selector casts the source back to this type to read the current value.
    /// </summary>
    public IObservable<DateTime> ObserveTimestampUTC() =>
        new PropertyObservable<DateTime>(this, nameof(TimestampUTC),
            source => ((SWHistoricalFundingRateDTOViewModel)source).TimestampUTC, true);

    public IObservable<decimal> ObserveFundingRate() =>
        new PropertyObservable<decimal>(this, nameof(FundingRate),
            source => ((SWHistoricalFundingRateDTOViewModel)source).FundingRate, true);

    public IObservable<decimal> ObserveFundingAPR() =>
        new PropertyObservable<decimal>(this, nameof(FundingAPR),
            source => ((SWHistoricalFundingRateDTOViewModel)source).FundingAPR, true);

    protected override void ApplyPresentationCore(RowPresentation<SWHistoricalFundingRateDTO, DateTime> projection, bool replacedInstance)
    {
        base.ApplyPresentationCore(projection, replacedInstance);
        // The base projection is applied first. Each value is then read through its column
        // descriptor, and the generic type must match that column's value type (DateTime or
        // decimal).
        TimestampUTC = projection.GetProjectedValue<DateTime>(TimestampUTCColumn);
        FundingRate = projection.GetProjectedValue<decimal>(FundingRateColumn);
        FundingAPR = projection.GetProjectedValue<decimal>(FundingAPRColumn);
    }
}
