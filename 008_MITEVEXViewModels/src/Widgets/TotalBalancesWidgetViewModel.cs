using ReactiveUI;
using MITEVEX.Core.ViewModels.Services;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Assets;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.ViewModels.ViewModels.Setup;
using System.Reactive.Linq;
using MITEVEX.Core.ViewModels.ViewModels.Trading;
using MITEVEX.Models.DTO.Private;
using System.Reactive.Disposables;
using System.Security.AccessControl;
using MITEVEX.Core.ViewModels.ViewModels.Markets;
using System.Timers;
using MITEVEX.Utilities;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Tools;
using System.Xml.Serialization;
using MITEVEX.Core.ViewModels.ViewModels.Trading.Orders;
using MITEVEX.Core.ViewModels.ViewModels.Trading.Builder;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Velopack;
using Velopack.Sources;
using MITEVEX.Core.ViewModels.ViewModels.Tools.Reports;


namespace MITEVEX.ViewModels.Widgets;

/// <summary>
/// Hosts TotalBalancesViewModel as a widget and passes "Total Balances" to the base constructor as
/// the title. The content object supplies net asset value, wallet balance and unrealised profit.
/// </summary>
public class TotalBalancesWidgetViewModel : WidgetViewModel<TotalBalancesViewModel>
{
    public TotalBalancesWidgetViewModel(TotalBalancesViewModel content) : base(content, "Total Balances")
    {
    }
}
