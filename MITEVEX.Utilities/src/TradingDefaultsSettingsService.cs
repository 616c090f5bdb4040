/*
 * Keeps the current trading-default settings in memory, saves them as JSON and passes each change
 * to registered callbacks. The constructor takes its starting value from the settings file, then
 * from a legacy UI settings file, then from built-in defaults. UpdateTo replaces the stored value,
 * rewrites the file and queues a copy on a buffer from the buffer manager. That buffer later calls
 * Notify, which awaits each subscriber in turn. Readers get copies whose algo dictionary is
 * separate from the stored one.
 */
using ConcurrentCollections;
using Newtonsoft.Json;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities.FilePathService;
using System.Collections.Concurrent;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.Utilities
{
    public class TradingDefaultsSettingsService : ITradingDefaultsSettingsService
    {
        private readonly IFilePathService _filePathService;
        private readonly IBufferManager _bufferManager;
        private readonly ILogger _logger;
        /// <summary>
        /// Buffer that hands queued settings to Notify; only UpdateTo feeds it.
        /// </summary>
        private readonly SWBuffer<TradingDefaultsSettingsDTO> _changes;
        /// <summary>
        /// Current settings, replaced as a whole on update and never changed in place.
        /// </summary>
        private TradingDefaultsSettingsDTO _settings;
        // Backward-compatible deserialization target that still uses the legacy
        // flat AdaptiveChase* field names. Used only to migrate UISettings.json
        // files written by older versions of the application.
        private sealed record LegacyTradingDefaultsDTO
        {
            /// <summary>
            /// These initializers act as defaults when an old file lacks a key, because Json.NET
            /// leaves missing members untouched.
            /// </summary>
            public decimal AdaptiveChasePassiveOrderbookLevel { get; init; } = 10;
            public decimal AdaptiveChasePassiveMinClipSize { get; init; } = 0.03m;
            public decimal AdaptiveChasePassiveMaxClipSize { get; init; } = 0.09m;
            public decimal AdaptiveChaseNeutralOrderbookLevel { get; init; } = 5;
            public decimal AdaptiveChaseNeutralMinClipSize { get; init; } = 0.05m;
            public decimal AdaptiveChaseNeutralMaxClipSize { get; init; } = 0.15m;
            public decimal AdaptiveChaseAggressiveOrderbookLevel { get; init; } = 1;
            public decimal AdaptiveChaseAggressiveMinClipSize { get; init; } = 0.07m;
            public decimal AdaptiveChaseAggressiveMaxClipSize { get; init; } = 0.2m;
            public decimal AdaptiveChaseCustomOrderbookLevel { get; init; } = 5;
            public decimal AdaptiveChaseCustomMinClipSize { get; init; } = 0.05m;
            public decimal AdaptiveChaseCustomMaxClipSize { get; init; } = 0.15m;
            public decimal LimitChaseMinClipSize { get; init; } = 0.05m;
            public decimal LimitChaseMaxClipSize { get; init; } = 0.15m;
            public decimal WickCatcherMinClipSize { get; init; } = 0.05m;
            public decimal WickCatcherMaxClipSize { get; init; } = 0.15m;
            public Dictionary<Guid, ClosePositionWithAlgoConfiguration> ClosePositionsAlgoParams { get; init; } = new();
        }
        /// <summary>
        /// Callbacks that Notify runs; as a set, it holds the same delegate at most once.
        /// </summary>
        private readonly ConcurrentHashSet<Func<TradingDefaultsSettingsDTO, Task>> _subscribers = new();

        public TradingDefaultsSettingsService(IFilePathService filePathService, IBufferManager bufferManager, ILogger logger)
        {
            _filePathService = filePathService;
            _bufferManager = bufferManager;
            _logger = logger;

            var path = _filePathService.GetTradingDefaultsSettingsFilePath();

            //Initialize then Load in case of new settings and load previous UI settings if they exist 
            _settings = Load(path) ?? MigrateLegacyUISettings() ?? GetTradingDefaults();
            // The file is written only when it is missing, so an existing file that failed to
            // parse stays as it is while the fallback value is used in memory.
            if (!File.Exists(path))
                File.WriteAllText(path, JsonConvert.SerializeObject(_settings));

            _changes = _bufferManager.CreateAllItemsBuffer<TradingDefaultsSettingsDTO>(Notify, "OnTradingDefaultsSettingsChanged");
        }

        /// <summary>
        /// Builds a fresh default set with two close-position algos, a SmartTWAP and a neutral
        /// Adaptive Chase; each call creates new Guids, so two calls give different keys.
        /// </summary>
        public TradingDefaultsSettingsDTO GetTradingDefaults() 
        {
            var fiveMinTWAP = new ClosePositionWithTWAPConfiguration(
                ExecutionAlgoName.SmartTWAP,
                "SmartTWAP - 5 Minute 5% Deviation",
                Guid.NewGuid(),
                0.05m,
                300);
            
            var neutralChase = new ClosePositionWithAdaptiveChaseConfiguration(
                ExecutionAlgoName.AdaptiveChase,
                "Adaptive Chase - Neutral",
                Guid.NewGuid(),
                Models.Enums.AggressionLevel.Neutral,
                Models.Enums.AggressionLevel.Neutral,
                Models.Enums.AggressionLevel.Neutral);
            
            // Each config is keyed by its own Guid, so a lookup by Guid returns the matching
            // entry.
            return new TradingDefaultsSettingsDTO
            {
                ClosePositionsAlgoParams = new()
                {
                    [fiveMinTWAP.Guid] = fiveMinTWAP,
                    [neutralChase.Guid] = neutralChase
                }
            };
        }

        public TradingDefaultsSettingsDTO GetTradingDefaultsClone()
        {
             // The with expression copies the record shallowly; copying the dictionary lets
             // callers add or remove algos without touching the stored settings, though the config
             // objects in it are still shared.
             return _settings with { ClosePositionsAlgoParams = new(_settings.ClosePositionsAlgoParams) };
        }

        public async Task<bool> UpdateTo(TradingDefaultsSettingsDTO settings) 
        {
            try
            {
                // Copying the dictionary keeps later edits to the caller's dictionary from
                // reaching the stored value.
                _settings = settings with { ClosePositionsAlgoParams = new(settings.ClosePositionsAlgoParams) }; ;
                // If this write throws, the in-memory value has already been replaced, but no
                // change is queued and false is returned.
                File.WriteAllText(_filePathService.GetTradingDefaultsSettingsFilePath(), JsonConvert.SerializeObject(_settings));
                
                // A separate clone is queued so that subscribers cannot alter _settings through
                // what they receive.
                _changes.Enqueue(GetTradingDefaultsClone());

                return true;
            }
            catch (Exception e)
            {
                await _logger.Error(e, "UpdateTo");
            }
            return false;
        }

        public bool SubscribeToSettingsChanged(SWSubscribeType subscribeType, Func<TradingDefaultsSettingsDTO, Task> callback)
        {
            // Normal adds the callback and any other type removes it; both return false when
            // nothing changes, such as when a delegate that is already present is added again.
            if (subscribeType == SWSubscribeType.Normal)
                return _subscribers.Add(callback);
            return _subscribers.TryRemove(callback);
        }

        /// <summary>
        /// Returns null for a missing file or for any read or parse error, so the constructor can
        /// fall back.
        /// </summary>
        private TradingDefaultsSettingsDTO Load(string path)
        {
            if (!File.Exists(path))
                return null;

            try { return JsonConvert.DeserializeObject<TradingDefaultsSettingsDTO>(File.ReadAllText(path), new ClosePositionAlgoParamsConverter()); } 
            catch { return null; }
        }

        private TradingDefaultsSettingsDTO MigrateLegacyUISettings()
        {
            try
            {
                var path = _filePathService.GetUISettingsFilePath();
                if (!File.Exists(path))
                    return null;

                var json = File.ReadAllText(path);
                // Only the AdaptiveChase, LimitChase, WickCatcher and algo-params fields are read
                // from the UI settings file, and its other keys are ignored.
                var legacy = JsonConvert.DeserializeObject<LegacyTradingDefaultsDTO>(json, new ClosePositionAlgoParamsConverter());
                // Values are copied one to one into the new DTO; the result is not written back to
                // the UI settings file.
                return legacy == null ? null : new TradingDefaultsSettingsDTO
                {
                    AdaptiveChasePassiveOrderbookLevel = legacy.AdaptiveChasePassiveOrderbookLevel,
                    AdaptiveChasePassiveMinClipSize = legacy.AdaptiveChasePassiveMinClipSize,
                    AdaptiveChasePassiveMaxClipSize = legacy.AdaptiveChasePassiveMaxClipSize,
                    AdaptiveChaseNeutralOrderbookLevel = legacy.AdaptiveChaseNeutralOrderbookLevel,
                    AdaptiveChaseNeutralMinClipSize = legacy.AdaptiveChaseNeutralMinClipSize,
                    AdaptiveChaseNeutralMaxClipSize = legacy.AdaptiveChaseNeutralMaxClipSize,
                    AdaptiveChaseAggressiveOrderbookLevel = legacy.AdaptiveChaseAggressiveOrderbookLevel,
                    AdaptiveChaseAggressiveMinClipSize = legacy.AdaptiveChaseAggressiveMinClipSize,
                    AdaptiveChaseAggressiveMaxClipSize = legacy.AdaptiveChaseAggressiveMaxClipSize,
                    AdaptiveChaseCustomOrderbookLevel = legacy.AdaptiveChaseCustomOrderbookLevel,
                    AdaptiveChaseCustomMinClipSize = legacy.AdaptiveChaseCustomMinClipSize,
                    AdaptiveChaseCustomMaxClipSize = legacy.AdaptiveChaseCustomMaxClipSize,
                    LimitChaseMinClipSize = legacy.LimitChaseMinClipSize,
                    LimitChaseMaxClipSize = legacy.LimitChaseMaxClipSize,
                    WickCatcherMinClipSize = legacy.WickCatcherMinClipSize,
                    WickCatcherMaxClipSize = legacy.WickCatcherMaxClipSize,
                    ClosePositionsAlgoParams = new(legacy.ClosePositionsAlgoParams),
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs from the change buffer and awaits subscribers one after another; an exception from
        /// one subscriber is logged, and the rest still receive the settings.
        /// </summary>
        private async Task Notify(TradingDefaultsSettingsDTO settings) 
        {
            foreach (var subscriber in _subscribers)
            {
                try { await subscriber(settings); }
                catch (Exception e)
                {
                    await _logger.Error(e, "Notify");
                }
            }
        }
    }
}
