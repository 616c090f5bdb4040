/*
 * Starts up the Bob for this exchange: Init writes a debug line, awaits the market data provider's
 * own Init, then writes a second debug line, so that line appears only after the provider has
 * finished.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.Models;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.Trezor
{
    internal class TrezorBob : Bob
    {
        /// <summary>
        /// Adds nothing of its own; id, provider and service package are passed straight to Bob.
        /// </summary>
        public TrezorBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
        {
        }


        public async override Task Init()
        {
            await Logger.Debug("Initializing Bob for " + ExchangeName + " " + ExchangeSite);

            // If the provider's Init throws, the exception leaves this method and the closing
            // debug line is not written.
            await MarketDataProvider.Init();

            await Logger.Debug("Initialized Bob for " + ExchangeName + " " + ExchangeSite);
        }

        protected override Task UpdateSWInstruments()
        {
            throw new NotImplementedException();
        }

        protected override Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
        {
            throw new NotImplementedException();
        }

        public override Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping()
        {
            throw new NotImplementedException();
        }
    }
}
