/*
 * Wraps the authenticated web service in typed calls for managing NewDelhi servers: reading
 * options, listing, creating, and starting, stopping or deleting one server by id. Each method
 * sends one request through SendAuthenticated and returns that task directly, passing the
 * cancellation token along; only Create sends a request body.
 */
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using System.Net.Http;

namespace MITEVEX.Engine.Services;

public sealed class NewDelhiServerManagementClient : INewDelhiServerManagementClient
{
    private readonly SW_WebService _webService;

    public NewDelhiServerManagementClient(SW_WebService webService)
    {
        _webService = webService;
    }

    /// <summary>
    /// Reads the available server options with a GET and no body.
    /// </summary>
    public Task<NewDelhiServerOptions> Options(CancellationToken cancellationToken)
    {
        return _webService.SendAuthenticated<NewDelhiServerOptions>(
            HttpMethod.Get,
            "/newdelhi/servers/options",
            null,
            cancellationToken);
    }

    public Task<List<NewDelhiServerInfo>> List(CancellationToken cancellationToken)
    {
        return _webService.SendAuthenticated<List<NewDelhiServerInfo>>(
            HttpMethod.Get,
            "/newdelhi/servers",
            null,
            cancellationToken);
    }

    public Task<NewDelhiServerInfo> Create(CreateNewDelhiServerRequest request, CancellationToken cancellationToken)
    {
        return _webService.SendAuthenticated<NewDelhiServerInfo>(
            HttpMethod.Post,
            "/newdelhi/servers",
            request,
            cancellationToken);
    }

    /// <summary>
    /// The id is placed in the path; start, stop and delete are all POSTs that answer with the
    /// server's info.
    /// </summary>
    public Task<NewDelhiServerInfo> Start(int newDelhiId, CancellationToken cancellationToken)
    {
        return _webService.SendAuthenticated<NewDelhiServerInfo>(
            HttpMethod.Post,
            $"/newdelhi/servers/{newDelhiId}/start",
            null,
            cancellationToken);
    }

    public Task<NewDelhiServerInfo> Stop(int newDelhiId, CancellationToken cancellationToken)
    {
        return _webService.SendAuthenticated<NewDelhiServerInfo>(
            HttpMethod.Post,
            $"/newdelhi/servers/{newDelhiId}/stop",
            null,
            cancellationToken);
    }

    /// <summary>
    /// Deletion is sent as a POST to a delete path rather than as an HTTP DELETE, and answers with
    /// a NewDelhiServerInfo like start and stop.
    /// </summary>
    public Task<NewDelhiServerInfo> Delete(int newDelhiId, CancellationToken cancellationToken)
    {
        return _webService.SendAuthenticated<NewDelhiServerInfo>(
            HttpMethod.Post,
            $"/newdelhi/servers/{newDelhiId}/delete",
            null,
            cancellationToken);
    }
}
