/*
 * Rebuilds the bot log rows whenever one of the nine category filter flags changes. Each handler
 * uses Skip(1) because WhenAnyValue emits the current value on subscription, so construction
 * itself triggers no rebuild.
 */
using System.Reactive.Linq;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public partial class BotFeedbackViewModel : RouteableViewModel, IBotProtoTableHeader {
    public BotFeedbackViewModel() {
        // For the four bot and trade feedback categories, the expanded row keys are cleared before
        // the rows update, so expansion state from the old filter set is dropped.
        this.WhenAnyValue(r => r.FilterIncludeBotInfo)
            .Skip(1)
            .Subscribe(_ => { ExpandedBotInfoKeys.Clear(); Rows.Update(); });

        this.WhenAnyValue(r => r.FilterIncludeBotFeedback)
            .Skip(1)
            .Subscribe(_ => { ExpandedBotFeedbackKeys.Clear(); Rows.Update(); });

        this.WhenAnyValue(r => r.FilterIncludeBotLegFeedback)
            .Skip(1)
            .Subscribe(_ => { ExpandedBotLegFeedbackKeys.Clear(); Rows.Update(); });

        this.WhenAnyValue(r => r.FilterIncludeTradeFeedback)
            .Skip(1)
            .Subscribe(_ => { ExpandedTradeFeedbackKeys.Clear(); Rows.Update(); });

        // The log level and fill filters only rebuild rows and clear no expanded keys.
        this.WhenAnyValue(r => r.FilterIncludeInfo)
            .Skip(1)
            .Subscribe(_ => Rows.Update());

        this.WhenAnyValue(r => r.FilterIncludeWarning)
            .Skip(1)
            .Subscribe(_ => Rows.Update());

        this.WhenAnyValue(r => r.FilterIncludeException)
            .Skip(1)
            .Subscribe(_ => Rows.Update());

        this.WhenAnyValue(r => r.FilterIncludeNewFill)
            .Skip(1)
            .Subscribe(_ => Rows.Update());

        this.WhenAnyValue(r => r.FilterIncludeUpdatedFill)
            .Skip(1)
            .Subscribe(_ => Rows.Update());
    }
}
