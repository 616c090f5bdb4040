/*
 * Init-only defaults that keep their preset values unless an object initializer, a with-expression
 * or a deserializer sets them.
 */
namespace MITEVEX.Models.EngineModels.Algos.Execution;

/// <summary>
/// The user's defaults for algo tickets: AdaptiveChase order-book levels and clip sizes per
/// aggression level, LimitChase and WickCatcher clip sizes, and the close-position configurations.
/// </summary>
public record TradingDefaultsSettingsDTO
{
    /// <summary>
    /// The order-book level falls as aggression rises: 10 for passive, 5 for neutral and custom, 1
    /// for aggressive.
    /// </summary>
    public decimal AdaptiveChasePassiveOrderbookLevel { get; init; } = 10;
    /// <summary>
    /// Each min and max clip pair starts with min below max, for example passive 0.03 to 0.09 and
    /// aggressive 0.07 to 0.2; the record itself does not check the order.
    /// </summary>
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
    /// <summary>
    /// Starts empty; it is keyed by a Guid, the same type as each configuration's Guid property.
    /// </summary>
    public Dictionary<Guid, ClosePositionWithAlgoConfiguration> ClosePositionsAlgoParams { get; init; } = new();
}
