namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;

/// <summary>
/// In-memory instrument store. Inserts, updates and deletes are staged and only become visible to
/// readers when Save is called.
/// </summary>
public class InstrumentRepository : IInstrumentRepository
{
    private readonly object _lock = new();
    private Dictionary<int, Instrument> _saved = new();
    private readonly Dictionary<int, Instrument> _staged = new();

    public IEnumerable<Instrument> GetInstruments()
    {
        lock (_lock)
        {
            return _saved.Values.OrderBy(i => i.Symbol).ToList();
        }
    }

    /// <summary>
    /// Returns null for an unknown symbol.
    /// </summary>
    public Instrument GetInstrumentBySymbol(int symbol)
    {
        lock (_lock)
        {
            return _saved.TryGetValue(symbol, out var instrument) ? instrument : null!;
        }
    }

    public Instrument? GetInstrumentBySymbolExchange(string symbolExchange)
    {
        lock (_lock)
        {
            return _saved.Values.FirstOrDefault(i => i.SymbolExchange == symbolExchange);
        }
    }

    public void InsertInstrument(Instrument instrument)
    {
        lock (_lock)
        {
            if (_staged.ContainsKey(instrument.Symbol) || _saved.ContainsKey(instrument.Symbol))
            {
                throw new InvalidOperationException($"Instrument {instrument.Symbol} already exists.");
            }
            _staged[instrument.Symbol] = instrument;
        }
    }

    public void DeleteInstrument(int symbol)
    {
        lock (_lock)
        {
            _staged[symbol] = null!;
        }
    }

    public void UpdateInstrument(Instrument instrument)
    {
        lock (_lock)
        {
            _staged[instrument.Symbol] = instrument;
        }
    }

    public void Save()
    {
        lock (_lock)
        {
            // Readers hold the old dictionary until this swap, so they never see half a batch.
            var saved = new Dictionary<int, Instrument>(_saved);
            foreach (var (symbol, instrument) in _staged)
            {
                if (instrument == null)
                {
                    saved.Remove(symbol);
                }
                else
                {
                    saved[symbol] = instrument;
                }
            }
            _staged.Clear();
            _saved = saved;
        }
    }
}
