using System.Threading.Tasks;

namespace MITEVEX.Core.ViewModels.ViewModels.Docking;

/// <summary>
/// Defines lifetime management
/// </summary>
internal interface IManageDockableLifetime
{
    /// <summary>
    /// Executes async delete action.
    /// </summary>
    Task OnClosedAsync();
}
