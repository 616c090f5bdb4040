/*
 * Creates host windows for the Dock library's docking layout.
 */
using Dock.Model.Core;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public interface IDashboardHostWindowFactory
{
    IHostWindow CreateHostWindow();
}
