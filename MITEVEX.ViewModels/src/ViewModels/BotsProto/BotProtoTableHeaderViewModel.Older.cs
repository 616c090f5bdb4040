/*
 * Runs ApplyFilter again each time ShowArchived changes, skipping the value WhenAnyValue reports
 * on subscribing.
 */
using System.Reactive.Linq;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public partial class BotProtoTableHeaderViewModel {
    public BotProtoTableHeaderViewModel() {
        this.WhenAnyValue(r => r.ShowArchived)
            .Skip(1)
            .Subscribe(_ => ApplyFilter());
    }
}
