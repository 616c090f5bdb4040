/*
 * Futures variant of Bob that passes its constructor arguments straight to the base class.
 * UpdateSWInstruments and TryGetAllCurrencyConverterPricesForVolumeMapping throw
 * NotImplementedException, and the second puts the concrete type name in its message. The forced
 * BBO update makes no REST request: it logs a warning once and then replays whatever BBO is
 * already cached for the instrument.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO;
using System.Collections.Generic;
using MITEVEX.WebService.Models;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Models.EngineModels;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Engine.Utilities;

namespace MITEVEX.Engine.Exchanges.KrakenFutures
{
    public class KrakenFuturesBob : Bob
    {
        public KrakenFuturesBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
        {
        
        }

        protected override Task UpdateSWInstruments()
        {
            throw new NotImplementedException();
        }

        public override Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping()
        {
            throw new NotImplementedException(this.GetType().Name + " does not implement the method TryGetAllCurrencyConverterPricesForVolumeMapping yet. Please log a feature request.");
        }

        protected override async Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
        {
            await Logger.LogWarningMessageOnce("TODO: Come implement ForceBBOUpdateViaRest_Internal in KrakenFuturesBob");
            // Both lookups use SymbolSW. If no BBO is cached or nobody subscribes to that symbol,
            // the method returns after the warning and notifies no one.
            if (_bbos.TryGetValue(swInstrument.SymbolSW, out BBO bbo) && _bboSubscribers.TryGetValue(swInstrument.SymbolSW, out SWConcDictionary<Func<BBODTO, Task>, SWBuffer<BBODTO>> subscribers))
                await NotifyChanged(subscribers, bbo.GetDTO());
        }
    }
}
