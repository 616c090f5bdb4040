using ConcurrentCollections;
using Newtonsoft.Json;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities.FilePathService;

namespace MITEVEX.ViewModels.Services
{
    /// <summary>
    /// Keeps the desktop program's own settings (theme, privacy, input boxes, confirmations,
    /// toasts, panels) in memory and in UISettings.Json, and tells subscribers of each accepted
    /// update through a buffer. An unreadable or missing file gives the built-in values; the file
    /// is written when it is missing and on every update.
    /// </summary>
    public class UISettingsService : IUISettingsService
    {
        private readonly IFilePathService _filePathService;
        private readonly ILogger _logger;
        private readonly SWBuffer<UISettingsDTO> _changes;
        private readonly ConcurrentHashSet<Func<UISettingsDTO, Task>> _subscribers = new();
        private UISettingsDTO _settings;

        public UISettingsService(IFilePathService filePathService, IBufferManager bufferManager, ILogger logger)
        {
            _filePathService = filePathService;
            _logger = logger;

            var path = _filePathService.GetUISettingsFilePath();
            _settings = WithDefaultLists(Load(path)) ?? GetUISettingsDefaults();
            if (!File.Exists(path))
            {
                try
                {
                    File.WriteAllText(path, JsonConvert.SerializeObject(_settings));
                }
                catch (Exception e)
                {
                    _logger.Error(e, nameof(UISettingsService));
                }
            }

            _changes = bufferManager.CreateAllItemsBuffer<UISettingsDTO>(Notify, "OnUISettingsChanged");
        }

        /// <summary>
        /// The lists are copied too, so a caller's edits reach the settings only through UpdateTo.
        /// </summary>
        public UISettingsDTO GetUISettingsClone() => Copy(_settings);

        /// <summary>
        /// The built-in values. The lists are filled, since their readers index into them: five
        /// quick-fill amounts, no price increments (an unused button is 0), and the quantity order
        /// book's rows, in the user currency.
        /// </summary>
        public UISettingsDTO GetUISettingsDefaults() => new()
        {
            QuickTradeQuantities = [1_000m, 5_000m, 10_000m, 50_000m, 100_000m],
            PricingWidgetIncrement = [],
            QuantityOrderbookQuantities = [1_000m, 10_000m, 100_000m, 250_000m],
        };

        public async Task<bool> UpdateTo(UISettingsDTO settings)
        {
            try
            {
                _settings = WithDefaultLists(Copy(settings))!;
                File.WriteAllText(_filePathService.GetUISettingsFilePath(), JsonConvert.SerializeObject(_settings));
                _changes.Enqueue(GetUISettingsClone());
                return true;
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(UpdateTo));
                return false;
            }
        }

        /// <summary>
        /// Subscribe (and its other names) adds the callback; UnSubscribe removes it.
        /// </summary>
        public bool SubscribeToSettingsChanged(SWSubscribeType subscribeType, Func<UISettingsDTO, Task> callback) =>
            subscribeType == SWSubscribeType.Subscribe ? _subscribers.Add(callback) : _subscribers.TryRemove(callback);

        private static UISettingsDTO Copy(UISettingsDTO settings) => settings with
        {
            QuickTradeQuantities = settings.QuickTradeQuantities?.ToList(),
            PricingWidgetIncrement = settings.PricingWidgetIncrement?.ToList(),
            QuantityOrderbookQuantities = settings.QuantityOrderbookQuantities?.ToList(),
        };

        /// <summary>
        /// A list left out of a file or an update takes its built-in value.
        /// </summary>
        private UISettingsDTO? WithDefaultLists(UISettingsDTO? settings)
        {
            if (settings == null)
                return null;
            var defaults = GetUISettingsDefaults();
            return settings with
            {
                QuickTradeQuantities = settings.QuickTradeQuantities ?? defaults.QuickTradeQuantities,
                PricingWidgetIncrement = settings.PricingWidgetIncrement ?? defaults.PricingWidgetIncrement,
                QuantityOrderbookQuantities = settings.QuantityOrderbookQuantities ?? defaults.QuantityOrderbookQuantities,
            };
        }

        private static UISettingsDTO? Load(string path)
        {
            if (!File.Exists(path))
                return null;

            try { return JsonConvert.DeserializeObject<UISettingsDTO>(File.ReadAllText(path)); }
            catch { return null; }
        }

        private async Task Notify(UISettingsDTO settings)
        {
            foreach (var subscriber in _subscribers)
            {
                try
                {
                    await subscriber(settings);
                }
                catch (Exception e)
                {
                    await _logger.Error(e, nameof(Notify));
                }
            }
        }
    }
}
