// Starts the Bybit exchange stand-in (see BybitExchangeApp.cs); it logs the address it listens on.
BybitExchange.BybitExchangeApp.Build(args).Run();
