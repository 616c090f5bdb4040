namespace MITEVEX.Models.DTO.Settings
{
    /// <summary>
    /// Initializers act as defaults: System.Text.Json keeps them for properties missing from stored
    /// JSON.
    /// </summary>
    public record EngineSettingsDTO : IEngineSettings
    {
        public string ApiKeyFilePath { get; set; } = string.Empty;
        public int KeyExpiryNotificationWithinDays { get; set; } = 14;
        public List<string> RecentApiKeyFilePaths { get; set; } = new ();
        public bool ShowKeyExpiryNotification { get; set; } = true;
        public string LastLoggedInUserEmail { get; set; } = string.Empty;
        /// <summary>
        /// DateTime.Now is local time, so a fresh settings object counts as having sent logs at
        /// creation.
        /// </summary>
        public DateTime LogsLastSent { get; set; } = DateTime.Now;
        public string UserBaseCurrency { get; set; } = "USD";

        public bool HideDust { get; set; }
        public decimal DustLimit { get; set; } = 1m;

        // Nanny mute timestamps, per nanny.
        public DateTime? BufferNannyMuteUntil { get; set; }
        public DateTime? RateLimitNannyMuteUntil { get; set; }
        public DateTime? RestRequestDurationnannyMuteUntil { get; set; }
        public DateTime? TimeSyncNannyMuteUntil { get; set; }
        public DateTime? SystemNannyMuteUntil { get; set; }
        public DateTime? InternetHealthNannyMuteUntil { get; set; }
        public DateTime? SecurityNannyMuteUntil { get; set; }
        public DateTime? StabilityNannyMuteUntil { get; set; }
        public DateTime? HelicopterMomMuteUntil { get; set; }

        // Telegram off by default.
        public bool TelegramEnabled { get; set; }
        /// <summary>
        /// Left out of JSON, so only TelegramSecretsEncrpted is persisted; a value held only in
        /// TelegramSecrets is gone after reload.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonIgnore]
        public MITEVEX.Models.EngineModels.TelegramBotSecrets TelegramSecrets { get; set; } = new();
        public byte[]? TelegramSecretsEncrpted { get; set; }

        public string IxnorenServerPublicKeyBase64 { get; set; } = string.Empty;
        public string IxnorenServerPrivateKeyBase64 { get; set; } = string.Empty;

        /// <summary>
        /// Base address of the sign-in and billing web service.
        /// </summary>
        public string WebServiceBaseAddress { get; set; } = "https://billing-api.example";

        /// <summary>
        /// Base addresses that replace Bybit's own REST and stream hosts when set (a stand-in
        /// exchange); empty means the exchange's own.
        /// </summary>
        public string BybitRestBaseAddress { get; set; } = string.Empty;
        public string BybitWebSocketBaseAddress { get; set; } = string.Empty;

        /// <summary>
        /// Base address that replaces every exchange's own REST host when set (a stand-in on this
        /// machine); the path under the host stays. Empty means the exchanges' own.
        /// </summary>
        public string ExchangeRestBaseAddress { get; set; } = string.Empty;

        /// <summary>
        /// Base address of the Telegram Bot API server the Telegram bot talks to.
        /// </summary>
        public string TelegramBotApiBaseAddress { get; set; } = "https://api.telegram.org";
    }
}
