// Starts the Telegram Bot API stand-in (see TelegramBotServerApp.cs); it logs the address it
// listens on.
TelegramBotServer.TelegramBotServerApp.Build(args).Run();
