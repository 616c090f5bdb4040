/*
 * Declares where the application finds its folders and files: automations, several kinds of
 * settings, TradingView storage, favourites, window and grid layouts with a layout backup folder,
 * dashboard and template indexes, the execution-algo cache, bot persistence, logs, dumps and
 * unhandled-exception records. Every member takes no arguments and returns a string, so an
 * implementation fixes all locations itself.
 */
namespace MITEVEX.Utilities.FilePathService
{
	public interface IFilePathService
	{
        public string GetAutomationsFolder();
		public string GetAutomationsFilePath();
        public string GetSettingsFolder();
        public string GetTradingViewStorageFolder();
		public string GetEngineSettingsFilePath();
        public string GetUISettingsFilePath();
		public string GetTelegramSettingsFilePath();
        public string GetTradingDefaultsSettingsFilePath();
		public string GetFavouritesFilePath();
		public string GetMainWindowSettingsFilePath();
		public string GetAuthenticationWindowSettingsFilePath();
		public string GetLayoutFolder();
        public string GetLayoutBackupFolder();
        public string GetLayoutFilePath();
		public string GetGridLayoutFilePath();
		/// <summary>
		/// Omitting public here changes nothing, because interface members are public by default.
		/// </summary>
		string GetDashboardIndexFileName();
		string GetTemplatesIndexFileName();
		public string GetExecutionAlgoCacheFolder();
		public string GetBotPersistenceFolder();
		public string GetLogFolderPath();
		string GetLogFileName();
		public string GetDumpFilePath();
        public string GetUnhandledThreadExceptionFilePath();
        public string GetUnhandledGlobalExceptionFilePath();
    }
}
