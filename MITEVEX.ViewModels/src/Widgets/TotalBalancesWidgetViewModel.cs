/*
 * Wraps a TotalBalancesViewModel as a dock widget titled "Total Balances", relying entirely on the
 * WidgetViewModel base and the content.
 */
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using System.Reactive.Linq;
using MITEVEX.Models.DTO.Private;
using System.Reactive.Disposables;
using System.Security.AccessControl;
using System.Timers;
using MITEVEX.Utilities;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using System.Xml.Serialization;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Velopack;
using Velopack.Sources;


namespace MITEVEX.ViewModels.Widgets;

public class TotalBalancesWidgetViewModel : WidgetViewModel<TotalBalancesViewModel>
{
    /// <summary>
    /// The content is injected and handed straight to the base with the fixed title, so no state
    /// lives in this class.
    /// </summary>
    public TotalBalancesWidgetViewModel(TotalBalancesViewModel content) : base(content, "Total Balances")
    {
    }
}
