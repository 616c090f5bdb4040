// Starts the CoinGecko stand-in (see CoinGeckoServerApp.cs); it logs the address it listens on.
CoinGeckoServer.CoinGeckoServerApp.Build(args).Run();
