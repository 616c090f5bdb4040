/*
 * Holds the servers view model that this add-server card belongs to.
 */
namespace MITEVEX.ViewModels.ViewModels.Servers;

public sealed class AddServerCardViewModel(ServersViewModel owner) : MITEVEX.Core.ViewModels.ViewModels.ViewModelBase
{
	public ServersViewModel Owner { get; } = owner;
}
