#nullable enable
using System;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Automations.Feedback;

public sealed partial class AutomationLogItemBaseViewModel : VirtualizedRowViewModel<MITEVEX.Models.EngineModels.Automations.AutomationLogItemBase, Guid>
{
}
