/*
 * Lists server options and servers, and creates, starts, stops and deletes servers by int id. Each
 * of those four returns the resulting NewDelhiServerInfo asynchronously. Only Create gives its
 * cancellation token a default.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
	public interface INewDelhiServerManagementClient
	{
		Task<NewDelhiServerOptions> Options(CancellationToken cancellationToken);

		Task<List<NewDelhiServerInfo>> List(CancellationToken cancellationToken);

		Task<NewDelhiServerInfo> Create(CreateNewDelhiServerRequest request, CancellationToken cancellationToken = default);

		Task<NewDelhiServerInfo> Start(int newDelhiId, CancellationToken cancellationToken);

		Task<NewDelhiServerInfo> Stop(int newDelhiId, CancellationToken cancellationToken);

		Task<NewDelhiServerInfo> Delete(int newDelhiId, CancellationToken cancellationToken);
	}
}
