/*
 * Names the message pipes for bot data: orderbook snapshots, bot info and feedback, spread
 * candles, and leg info.
 */
namespace MITEVEX.ViewModels.ViewModels.BotsProto;
public enum MessagePipeName
{
    OnAnchorOrderbookSnapshot,
    OnContraOrderbookSnapshot,
    OnSpreadOrderbookSnapshots,
    OnBotInfoNotifications,
    OnSpreaderBotFeedback,
    OnBotFeedbackSnapshot,
    OnSpreaderBotSpreadCandles,
    OnSpreaderBotLegInfo,
    OnSpreaderBotLegFeedback,
}
