/*
 * Extends the candle chart with reactive state: an error message, an error flag, and whether a bot
 * is attached.
 */
using MITEVEX.Core.ViewModels.Base;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.ViewModels.Charts;
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public partial class SpreadCandleChartViewModel : CandleChartViewModel
{
    [Reactive] private string _chartErrorText;
    [Reactive] private bool _chartError;
    [Reactive] private bool _hasBot;
}
