/*
 * Abstracts creation of host windows for the Dock docking layout.
 */
using Dock.Model.Core;

namespace MITEVEX.ViewModels.ViewModels.Docking;

public interface IDockFactoryService
{
    IHostWindow CreateHostWindow();
}
