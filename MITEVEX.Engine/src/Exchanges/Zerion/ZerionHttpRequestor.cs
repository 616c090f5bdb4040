using System.Net.Http.Headers;
using System.Text;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Zerion;

/// <summary>
/// Zerion's wallet API. The account key's Id is the wallet address and its secret the Zerion API
/// key, sent as basic authentication (the key, then ":").
/// </summary>
public class ZerionHttpRequestor : HttpRequestorBase
{
	private const string _authorizationHeader = "Authorization";

	public ZerionHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage)
		: base(key, syncContext, restLogger, exchangeServicePackage, true)
	{
		URL_TEST = URL_LIVE = "https://api.zerion.io";
		PrivateHeadersToRedactFromLogs = new HashSet<string> { _authorizationHeader };
	}

	protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
	{
		using HttpRequestMessage request = CreateStandardRequestMessage(qp);
		if (qp.PerformAuthentication)
		{
			request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Key.Secret + ":")));
		}
		request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		AddHeadersToRequestIfPresent(request, qp);
		return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
	}

	protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
	{
		// A 2xx reply carries data (202: still being prepared), never an error.
	}

	/// <summary>
	/// Zerion's errors: a list of title and detail.
	/// </summary>
	protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
		=> SetExchangeErrorFromReply<T, ZerionErrorResponse>(qrb, qp, reply => reply.Errors.FirstOrDefault() is { } error
			? (string.IsNullOrEmpty(error.Detail) ? error.Title : $"{error.Title}: {error.Detail}", ((int)qrb.StatusCode).ToString())
			: (null, null));
}
