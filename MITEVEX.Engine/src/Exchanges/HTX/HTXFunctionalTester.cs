/*
 * Runs the shared functional test sequence against HTX, overriding only the steps where HTX
 * differs. Public data is checked on five randomly chosen instruments, and out-of-the-money orders
 * are placed on one fixed spot pair. The position-mode switches and position-opening steps send
 * nothing to the exchange; they only log a message saying HTX is spot-only. As a result, the run
 * carries on through those steps without errors.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MITEVEX.Engine.Exchanges.TradeTesting;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.HTX
{
	public class HTXFunctionalTester : FunctionalTesterBase
	{
		public HTXFunctionalTester(ISWExchange swExchange, ILogger logger, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter) : base(logger, swExchange, executionAlgoHelper, currencyConverter)
		{
			// Sets the base tester's data timeout to 4000 ms for this exchange.
			_dataTimeoutMilliseconds = 4000;
		}

		public override async Task TestPublicData()
		{
			List<string> usedInstruments = GetRandomInstruments(5);
			// An exception from the symbol checks propagates before the success line below is
			// logged. So that line appears only when every check on the five instruments
			// completes.
			await TestPublicDataOnSymbols(usedInstruments);
			await _logger.Info("No exceptions encountered when retrieving public data on exchange " 
				+ _swExchange.IBob.ExchangeName + ".");
		}

		public override async Task SwitchPositionModeToOneWay()
		{
			await _logger.Info(_swExchange.IBob.ExchangeName
				+ " only supports spot trading at the moment and as such does not support switching PositionMode. No exceptions when switching positionMode to One-way mode on Exchange "
				+ _swExchange.IBob.ExchangeName);
		}

		public override async Task SwitchPositionModeToHedgeMode()
		{
			await _logger.Info(_swExchange.IBob.ExchangeName
				+ " only supports spot trading at the moment and as such does not support switching PositionMode. No exceptions when switching positionMode to Hedge mode on Exchange "
				+ _swExchange.IBob.ExchangeName);
		}

		public override async Task OpenOutTheMoneyOrders()
		{
			// A single stable spot pair is used for both resting orders.
			await OpenTwoOutTheMoneyOrders("USDCUSDT");
		}

		/// <summary>
		/// Both position-opening overrides only log a message, so no order reaches the exchange.
		/// </summary>
		public override async Task OpenSmallPositionsUsingMarketOrders()
		{
			await _logger.Info(_swExchange.IBob.ExchangeName
				+ " only supports spot trading at the moment and as such does not support opening positions. No exceptions when opening small positions on Exchange "
				+ _swExchange.IBob.ExchangeName);
		}

		public override async Task OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders()
		{
			await _logger.Info(_swExchange.IBob.ExchangeName
				+ " only supports spot trading at the moment and as such does not support opening positions. No exceptions when opening small positions on Exchange "
				+ _swExchange.IBob.ExchangeName);
		}

		public override void Dispose()
		{
			
		}
	}
}
