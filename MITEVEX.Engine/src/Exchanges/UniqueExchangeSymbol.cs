using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// An exchange symbol together with the exchange's product kind; together they name one
    /// instrument even where the exchange reuses a symbol across kinds.
    /// </summary>
    public readonly record struct UniqueExchangeSymbol(string SymbolExchange, ExchangeInstrumentKind ExchangeInstrumentKind)
    {
        public override string ToString() => $"{SymbolExchange}|{ExchangeInstrumentKind}";
    }
}
