namespace MITEVEX.WebService.Models;

public enum ExchangeInstrumentKind
{
  /// <summary>
  /// None is -1, so default(ExchangeInstrumentKind) is Spot, not None.
  /// </summary>
  None = -1,

  Spot = 0,
  Margin = 1,
  Future = 2,
  Swap = 3,
  Option = 4,
  Unified = 5,
  UnifiedDerivatives = 6,
  CrossMargin = 7,
  IsolatedMargin = 8,
  USDTMarginedFuture = 9,
  CoinMarginedFuture = 10,

  InversePerpetual = 11,
  USDTPerpetual = 12,
  InverseFuture = 13,
  USDCPerpetual = 14,

  Derivative = 15,
  UnifiedTrading = 16,
  InverseDerivative = 17,
  Funding = 18,
  NFT = 19,
  Wallet = 20,
  Claimable = 21,
  Vault = 22,
  /// <summary>
  /// 23 and 24 are unassigned; casting them gives unnamed values.
  /// </summary>
  USDCFuture = 25,
  LinearDerivative = 26,
  Earn = 27,
  Saving = 28,
  Staking = 29,
  Mining = 30,
  Investment = 31,
  Loan = 32
}

public enum ExchangeName
{
  /// <summary>
  /// All is negative; None, zero, is the default.
  /// </summary>
  All = -2,
  None = 0,
  BitMEX = 1,
  Deribit = 2,
  Luno = 3,
  OKX = 4,
  VALR = 5,
  Bybit = 6,
  Binance = 7,
  Trezor = 8,
  Etherscan = 9,
  FTX = 10,
  CustomBalance = 11,
  Bitfinex = 12,
  /// <summary>
  /// 13 is unassigned.
  /// </summary>
  FXCM = 14,
  HTX = 15,
  CoinGecko = 16,
  Zerion = 17,
  dYdX = 18,
  AltCoinTrader = 19,
  KrakenSpot = 20,
  KrakenFutures = 21,
  FTXUS = 22,
  Backtesting = 23,
  GateIO = 24,
  Coinbase = 25,
  SimExchange = 26,
  Bitget = 27,
  UPbit = 28,
  Lighter = 29,
  Hyperliquid = 30,
  /// <summary>
  /// 31 to 40 are unassigned.
  /// </summary>
  Reserved1DontUse = 41,
  Reserved2DontUse = 42,
  Reserved3DontUse = 43,
  Reserved4DontUse = 44,
  Reserved5DontUse = 45,
  Reserved6DontUse = 46,
  Reserved7DontUse = 47,
  Reserved8DontUse = 48,
  Reserved9DontUse = 49
}

public enum ExchangeSite
{
  Live,
  Test
}
