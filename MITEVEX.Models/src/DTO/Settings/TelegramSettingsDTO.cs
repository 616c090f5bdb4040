/*
 * Holds per-user Telegram behaviour settings, including trade quantity and limit price distance
 * presets. NormalizeTradePresets returns a copy whose two preset lists are rebuilt against the
 * static default arrays, so each ends up exactly as long as its defaults.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.DTO.Settings
{
    // Per-user Telegram behaviour.
    public record TelegramSettingsDTO
    {
        public bool PrivacyMode { get; set; } = true;

        public bool Ping_AutoPing { get; set; }
        public PingMetric Ping_MetricToShow { get; set; } = PingMetric.Price;
        public bool Pos_ShowActionButtonsPerPosition { get; set; }

        public static readonly decimal[] DefaultTradeQuantityPresets =
        {
            1_000m,
            10_000m,
            100_000m,
            250_000m
        };

        public static readonly decimal[] DefaultLimitPriceDistancePresets =
        {
            0.001m,
            0.005m,
            0.01m
        };

        public bool ShowAlgoOrders { get; set; } = true;
        public bool TradeQuickFillAddsToCurrentValue { get; set; } = true;
        /// <summary>
        /// ToList gives each instance its own list, so editing these presets leaves the shared
        /// default arrays unchanged.
        /// </summary>
        public List<decimal> TradeQuantityPresets { get; set; } = DefaultTradeQuantityPresets.ToList();
        public List<decimal> LimitPriceDistancePresets { get; set; } = DefaultLimitPriceDistancePresets.ToList();

        public static TelegramSettingsDTO NormalizeTradePresets(TelegramSettingsDTO settings)
        {
            // The with-expression copies the record, so the input stays untouched and every other
            // property carries over.
            return settings with
            {
                TradeQuantityPresets = Normalize(settings.TradeQuantityPresets, DefaultTradeQuantityPresets),
                LimitPriceDistancePresets = Normalize(settings.LimitPriceDistancePresets, DefaultLimitPriceDistancePresets)
            };
        }

        private static List<decimal> Normalize(
            IReadOnlyList<decimal> values,
            IReadOnlyList<decimal> defaults)
        {
            // The result always has defaults.Count entries: extra values are dropped, and a null
            // list, missing index or non-positive entry takes that index's default. For example,
            // quantities {500, 0} become {500, 10000, 100000, 250000}.
            return Enumerable.Range(0, defaults.Count)
                .Select(index => values is not null &&
                    values.Count > 0 &&
                    index < values.Count &&
                    values[index] > 0
                        ? values[index]
                        : defaults[index])
                .ToList();
        }
    }
}
