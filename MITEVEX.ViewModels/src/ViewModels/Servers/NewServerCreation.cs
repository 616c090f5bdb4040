/*
 * Runs one server-creation request at a time for a bound user and keeps that request after a
 * failed attempt, so a retry resends the same request id and name. Create raises Changed as it
 * starts. On success it clears state through Complete and raises ServerCreated; on failure it sets
 * Error and keeps or drops the request by HTTP status. Each await in Create is followed by
 * IsCurrent, so results that arrive after ResetOwner, a cleared request or a sign-in change are
 * dropped. Reconcile finishes a pending request found in a fetched server list.
 */
using MITEVEX.Models;
using MITEVEX.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.Servers;

public sealed class NewServerCreation
{
	INewDelhiServerManagementClient _client;
	ICredentialsManager _credentials;
	ILogger? _logger;
	/// <summary>
	/// User token bound at construction or by ResetOwner; null blocks Create.
	/// </summary>
	int? _owner;

	public NewServerCreation(INewDelhiServerManagementClient client, ICredentialsManager credentials, ILogger? logger = null)
	{
		_client = client;
		_credentials = credentials;
		_logger = logger;
		_owner = _credentials.SignedInUser?.IxnorenToken;
	}

	public WebService.Models.CreateNewDelhiServerRequest? Request { get; private set; }
	public bool IsCreating { get; private set; }
	public string? Error { get; private set; }
	public event EventHandler? Changed;
	public event EventHandler<WebService.Models.NewDelhiServerInfo>? ServerCreated;

	public async Task<WebService.Models.NewDelhiServerInfo?> Create(string name, string? region)
	{
		// A second call while one runs, or any call after the signed-in user changed, returns null
		// without touching state.
		if(IsCreating || _owner is null || _owner != _credentials.SignedInUser?.IxnorenToken) return null;
		var owner = _owner;
		// A kept request is reused, so the name and region passed on a retry are ignored; a new
		// request gets a fresh Guid and a trimmed, lower-cased name, e.g. " My-Box " becomes
		// "my-box".
		var attempt = Request ??= new WebService.Models.CreateNewDelhiServerRequest(Guid.NewGuid(), name.Trim().ToLowerInvariant(), region);
		IsCreating = true;
		Error = null;
		Changed?.Invoke(this, EventArgs.Empty);
		try
		{
			var server = await _client.Create(attempt);
			// A stale result raises no events and leaves the current state untouched.
			if(!IsCurrent(attempt, owner)) return null;
			Complete();
			ServerCreated?.Invoke(this, server);
			return server;
		}
		catch(Exception ex)
		{
			// Logging comes before the staleness check, so stale failures are still logged.
			await LogFailure("Server creation", ex);
			if(!IsCurrent(attempt, owner)) return null;
			IsCreating = false;
			// Drop only a request whose rejection proves it was not accepted. Otherwise retain the request for retry
			// so a name cannot drift or duplicate after an ordinary failure.
			if(ex is HttpRequestException { StatusCode: HttpStatusCode.BadRequest or HttpStatusCode.Conflict })
				Request = null;
			// Unmapped statuses and non-HTTP exceptions get this fallback text.
			Error = ManagementError(ex, "The request was not confirmed. Retry the same request before adding another server.");
			Changed?.Invoke(this, EventArgs.Empty);
			return null;
		}
	}

	public bool Reconcile(IEnumerable<WebService.Models.NewDelhiServerInfo> inventory)
	{
		// A pending request is done once any listed server carries its request id; ServerCreated
		// is not raised in that case.
		if(Request is null || !inventory.Any(server => server.RequestId == Request.RequestId)) return false;
		Complete();
		return true;
	}

	/// <summary>
	/// Clearing the request here makes in-flight results for the previous owner fail IsCurrent.
	/// </summary>
	public void ResetOwner()
	{
		_owner = _credentials.SignedInUser?.IxnorenToken;
		Complete();
	}

	void Complete()
	{
		Request = null;
		IsCreating = false;
		Error = null;
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The request is compared by reference, so only the exact object sent counts, and the owner
	/// must match both the captured value and the live sign-in.
	/// </summary>
	[SuppressMessage("Major Code Smell", "S2589:Boolean expressions should not be gratuitous", Justification = "The same mutable form state must be rechecked after each asynchronous transition.")]
	bool IsCurrent(WebService.Models.CreateNewDelhiServerRequest attempt, int? owner) => ReferenceEquals(Request, attempt) && _owner == owner && _owner == _credentials.SignedInUser?.IxnorenToken;

	/// <summary>
	/// Only the exception type name and status code are logged; with no logger a completed task is
	/// returned.
	/// </summary>
	internal Task LogFailure(string operation, Exception ex)
		=> _logger?.Error($"{operation} failed: {ex.GetType().Name}; HTTP status {(ex is HttpRequestException { StatusCode: HttpStatusCode status } ? ((int)status).ToString() : "unavailable")}") ?? Task.CompletedTask;

	/// <summary>
	/// Maps known HTTP statuses to user-facing text; everything else yields the caller's fallback.
	/// </summary>
	internal static string ManagementError(Exception ex, string fallback) => ex is HttpRequestException { StatusCode: HttpStatusCode status } ? status switch
	{
		HttpStatusCode.BadRequest => "The server name or region was rejected. Refresh the choices and try again.",
		HttpStatusCode.Conflict => "That friendly name or request is already in use. Refresh to see your servers.",
		HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "Your login cannot manage servers. Sign in again.",
		HttpStatusCode.ServiceUnavailable => "Server deployment is unavailable. Refresh or retry the same request after the WebService is configured.",
		_ => fallback
	} : fallback;
}
