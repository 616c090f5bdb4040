/*
 * Bundles the inputs for a historical trades request: a date range, instruments and kinds, a
 * counter starting at 1, a two-string feedback callback, and a cancellation source.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels;

public class HistoricalTradesParams
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public List<string> Instruments { get; set; } = [];
    public List<ExchangeInstrumentKind> InstrumentKinds { get; set; } = [];
    public int Counter { get; set; } = 1;
    public Action<string, string> Feedback { get; set; }
    public CancellationTokenSource CancellationTokenSource { get; set; }
}
