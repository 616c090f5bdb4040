/*
 * Sends REST requests to the HTX live endpoint. For authenticated calls, it first rewrites the
 * query parameters using HMAC-SHA256 signing (SignatureVersion 2) before the base class builds and
 * sends the message. A 2xx body is checked for an embedded error before it is deserialized. For a
 * non-2xx reply, the raw response string becomes the error message.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using System.Collections.Generic;
using MITEVEX.Models.Interfaces;
using MITEVEX.Engine.Credentials;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.HTX
{
	public class HTXHttpRequestor : HttpRequestorBase
	{
		internal const string AccessKeyIdParameter = "AccessKeyId";

		public HTXHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger,
		IEngineExchangeServicePackage exchangeServicePackage) : base(key, syncContext, restLogger, exchangeServicePackage, true)
		{
			// The access key id is added as a query parameter during signing, so it is listed here
			// to be redacted from logged requests.
			PrivateParametersToRedactFromLogs = new HashSet<string> { AccessKeyIdParameter };
			URL_TEST = "No Testnet for HTX";
			URL_LIVE = "https://api.huobi.pro";
		}

		protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
		{
			// Signing must come before the message is built, because it replaces qp.Parameters.
			if (qp.PerformAuthentication)
			{
				AddAuthenticationHeaders(qp);
			}
			using (var request = CreateStandardRequestMessage(qp, false))
			{
				AddHeadersToRequestIfPresent(request, qp);
				AddJsonToPostIfNecessary(request, qp);

				WaitForSynchronizedSendOperationsIfNecessary(qp);
				// ResponseHeadersRead returns as soon as the headers arrive and leaves the body to
				// be read afterwards.
				return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
			}
		}

		 void AddAuthenticationHeaders(QueryParameters qp)
		{
			// The "s" format contains colons, which are escaped here so the signed text uses the
			// encoded form, e.g. ':' becomes %3A.
			string timestamp = Uri.EscapeDataString(SWDateTime.UTCNow.ToString("s"));
			// The host is signed without its scheme.
			string baseUrl = BASE_URL.Replace("https://", "");

			// AddOrOverride means re-signing the same qp replaces these fields instead of
			// duplicating them.
			qp.Parameters.AddOrOverride("Timestamp", timestamp);
			qp.Parameters.AddOrOverride(AccessKeyIdParameter, Key.Id);
			qp.Parameters.AddOrOverride("SignatureMethod", "HmacSHA256");
			qp.Parameters.AddOrOverride("SignatureVersion", "2");
			
			// Any old Signature is left out, so it is neither signed nor copied.
			var orderedKeys = qp.Parameters.Keys.Where(k => k != "Signature").ToArray();
			// Ordinal sorting goes by character code, so uppercase keys come first, e.g.
			// "Timestamp" sorts before "symbol".
			Array.Sort(orderedKeys, StringComparer.Ordinal);

			var stringToSign = new System.Text.StringBuilder();
			StringObjectPairCollection newParameters = new StringObjectPairCollection();

			for (int i = 0; i < orderedKeys.Length; i++)
			{
				string key = orderedKeys[i];
				// Values are used as their ToString text with no further escaping, so escaping
				// must already be applied, as with Timestamp.
				string value = qp.Parameters.Where(p => p.Key == key).Select(p => p.Value.ToString()).FirstOrDefault();

				if (i != 0)
				{
					stringToSign.Append('&');
				}
				stringToSign.Append(key);
				stringToSign.Append('=');
				stringToSign.Append(value);

				newParameters.AddOrOverride(key, value);
			}

			string parametersToSign = stringToSign.ToString();

			// The signed payload is the method, host, path and sorted query, joined by newlines.
			var requestData = new System.Text.StringBuilder();
			requestData.Append(qp.Method.ToString());
			requestData.Append('\n');
			requestData.Append(baseUrl);
			requestData.Append('\n');
			requestData.Append(qp.EndPoint);
			requestData.Append('\n');
			requestData.Append(parametersToSign);

			string digestBase64 = ComputeHMACSHA256Signature(requestData.ToString(), Key.Secret, SignatureFormat.Base64);
			// The Base64 is escaped because '+', '/' and '=' would otherwise change meaning in a
			// query string.
			newParameters.AddOrOverride("Signature", Uri.EscapeDataString(digestBase64));
			// Every non-Signature key was copied in sorted order, so swapping in the new
			// collection drops nothing.
			qp.Parameters = newParameters;
			
		}

		protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
		{
			// The error check does not stop deserialization; an error body is still deserialized
			// into T when Result is empty.
			BuildExchangeErrorIfThereIsErrorInformationInResultJson(qrb, qp);

			if (qrb.Result == null)
			{
				qrb.Result = DeserializeObject<T>(qrb.ResultJson, qp, nameof(BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode));
			}
		}
		/// <summary>
		/// A 2xx reply can still carry an error: "status": "error" with err-code and err-msg (v1), or
		/// a "code" other than 200 with its message (v2).
		/// </summary>
		private void BuildExchangeErrorIfThereIsErrorInformationInResultJson<T>(QueryResponseBase<T> qrb, QueryParameters qp)
		{
			var response = DeserializeObject<HTX_Response<object>>(qrb.ResultJson, qp);
			// A null response fails both tests, so the null-forgiving accesses below are reached
			// only when a body was parsed.
			if (response?.Status == "error" || (response?.Code != null && response.Code != 200))
			{
				PopulateExchangeErrorFromQueryParameters(qp, qrb);
				qrb.ExchangeError.ExchangeErrorJson = qrb.ResultJson;
				// The v1 err-msg and err-code are preferred, with the v2 message and code as the
				// fallback.
				qrb.ExchangeError.SetExchangeErrorMessageAndCode(ExchangeName.HTX, response.ErrorMessage ?? response.Message, response.ErrorCode ?? response.Code.ToString(), _exchangeServicePackage.ExchangeErrorHelper);
			}
		}

		protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
		{
			// No parsing happens here; the message is the raw response string.
			qrb.ExchangeError.ExchangeErrorMessage = qrb.ExchangeError.ExchangeErrorResponseString;
		}
	}
}
