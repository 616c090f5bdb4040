// Starts the licence server stand-in (see LicenseServerApp.cs); it logs the address it listens on.
LicenseServer.LicenseServerApp.Build(args).Run();
