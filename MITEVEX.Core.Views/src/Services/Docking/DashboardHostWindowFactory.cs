using Dock.Avalonia.Controls;
using Dock.Model.Core;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;

namespace MITEVEX.Core.Views.Services.Docking;

/// <summary>
/// Makes the Dock host windows that widgets floated out of a dashboard live in.
/// </summary>
public class DashboardHostWindowFactory : IDashboardHostWindowFactory
{
    public IHostWindow CreateHostWindow() => new HostWindow();
}
