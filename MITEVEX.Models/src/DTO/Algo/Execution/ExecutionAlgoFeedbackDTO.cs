using MITEVEX.Models.UtilitiesModels;

namespace MITEVEX.Models.DTO.Algo.Execution;

/// <summary>
/// Progress and execution quality of an execution algo. Volumes are signed like the algo's order
/// (negative for sells); prices are in the quote currency.
/// </summary>
public record ExecutionAlgoFeedbackDTO : IExecutionAlgoFeedback
{
    public Guid AlgoGuid { get; set; }
    public string UserCurrencyAtTimeOfCreation { get; set; }
    public decimal TotalVolumeToPlace { get; set; }
    public decimal VolumePlaced { get; set; }
    public decimal FilledVolume { get; set; }
    public decimal? FilledVolumeInUserCurrency { get; set; }
    public decimal? FilledVolumeInCurrentUserCurrency { get; set; }
    public DateTime FeedbackDateTimeUTC { get; set; }
    public decimal UnfilledActiveVolume { get; set; }
    public decimal? TotalOrderQuantityInCurrentUserCurrency { get; set; }
    public decimal? ArrivalPrice { get; set; }
    public decimal? AverageExecutionPrice { get; set; }
    public decimal? LastPrice { get; set; }
    public decimal? SweepPriceAtAlgoStart { get; set; }
    public decimal? PeriodicSweepPrice { get; set; }
    public decimal? PriceToSweepRemainder { get; set; }
    public decimal? MarketTWAP { get; set; }
    public decimal? MarketVWAP { get; set; }
    public decimal MarketVolume { get; set; }
    public decimal MarketTurnover { get; set; }
    public decimal? MakerPercentage { get; set; }
    public decimal? ExchangeFeesPaidInUserCurrency { get; set; }
    public decimal? ExchangeFeesPaidInBasisPoints { get; set; }
    public int TotalNumberOfOrdersPlaced { get; set; }
    public int NumberOfActiveOrders { get; set; }
    public int NumberOfSuccessfulOrders { get; set; }
    public int NumberOfFailedOrders { get; set; }
    public int NumberOfAcknowledgedFailedOrders { get; set; }
    public int NumberOfUnknownOrders { get; set; }
    public OnlineStatus OnlineStatus { get; set; }

    /// <summary>
    /// Filled share of the volume to place, as a fraction (0.25 is a quarter filled).
    /// </summary>
    public decimal PercentageofVolumeFilled => TotalVolumeToPlace == 0 ? 0 : FilledVolume / TotalVolumeToPlace;

    /// <summary>
    /// Filled volume as a fraction of the market volume traded while the algo ran.
    /// </summary>
    public decimal RealisedParticipationRate => MarketVolume == 0 ? 0 : FilledVolume / MarketVolume;
}
