using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Models.Public;

/// <summary>
/// One candle of a spread's price while it is being built. A change of any price marks it dirty
/// until its copy has been handed out.
/// </summary>
public class SpreadCandle
{
    private decimal _open, _high, _low, _close;
    private bool _final;

    public string SymbolSW { get; init; } = "";
    public Interval Interval { get; init; }
    public DateTime StartDateTimeUTC { get; init; }
    public bool IsDirty { get; set; } = true;

    public decimal Open { get => _open; set => Set(ref _open, value); }
    public decimal High { get => _high; set => Set(ref _high, value); }
    public decimal Low { get => _low; set => Set(ref _low, value); }
    public decimal Close { get => _close; set => Set(ref _close, value); }

    /// <summary>
    /// The candle's interval has passed.
    /// </summary>
    public bool Final { get => _final; set => Set(ref _final, value); }

    public SpreadCandleDTO GetDTO() => new() { StartDateTimeUTC = StartDateTimeUTC, Open = Open, High = High, Low = Low, Close = Close };

    private void Set<T>(ref T field, T value)
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            IsDirty = true;
        }
    }
}
