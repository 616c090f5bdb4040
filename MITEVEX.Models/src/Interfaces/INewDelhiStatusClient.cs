/*
 * Runs for one status target, handing updates to the supplied async publish callback, under a
 * cancellation token.
 */
using MITEVEX.Models.DTO.System;

namespace MITEVEX.Models.Interfaces
{
	public interface INewDelhiStatusClient
	{
		Task RunAsync(NewDelhiStatusTarget target, Func<NewDelhiStatusUpdate, Task> publish, CancellationToken cancellationToken);
	}
}
