/*
 * Wraps a GeneralInfoViewModel as a dock widget under the fixed title "General Info", leaving all
 * behaviour to the WidgetViewModel base and the content.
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

public class GeneralInfoWidgetViewModel : WidgetViewModel<GeneralInfoViewModel>
{
    /// <summary>
    /// The content instance is supplied by the caller, so its lifecycle belongs to whoever builds
    /// the widget.
    /// </summary>
    public GeneralInfoWidgetViewModel(GeneralInfoViewModel content) : base(content, "General Info")
    {
    }
}
