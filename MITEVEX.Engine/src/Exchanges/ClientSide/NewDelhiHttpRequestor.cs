/*
 * Wraps the NewDelhi server's REST API. Each public method fills a QueryParameters with an
 * endpoint path, GET or POST, and an optional JSON body. It passes them to the inherited Query<T>
 * and returns only the response's Result, so any error details on the response are not handed
 * back. The overridden Request sends over _httpClient, which only Init creates, so Init has to run
 * before any call. VerifyConnection polls the exchanges endpoint, waiting out 401 replies. A
 * non-2xx reply has its raw body copied into the error message.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.API;
using MITEVEX.Models.EngineModels.Automations;
using System.Net;
using System.Reflection;
using MITEVEX.Models.EngineModels;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;
using System.Text.Json;

namespace MITEVEX.Engine.Exchanges.ClientSide
{
    public class NewDelhiHttpRequestor : HttpRequestorBase
    {
        private readonly INewDelhiRequestSigner _requestSigner;

        /// <summary>
        /// The base gets an ApiKey with only Site set to NewDelhi, plus an EmptySyncContext for the
        /// NewDelhi exchange. Each request is signed separately by requestSigner inside Request.
        /// </summary>
        public NewDelhiHttpRequestor(
            PrivateRestLogger privateRestLogger,
            IEngineExchangeServicePackage exchangeServicePackage,
            IServerConfig serverConfig,
            INewDelhiRequestSigner requestSigner)
            : base(
                new ApiKey { Site = WebService.Models.ExchangeSite.NewDelhi },
                new EmptySyncContext(WebService.Models.ExchangeName.NewDelhi),
                privateRestLogger,
                exchangeServicePackage)
        {
            _requestSigner = requestSigner;
            // The REST base URL is taken from serverConfig. The NewDelhi site is not Live, so
            // BASE_URL reads URL_TEST: both name the server.
            URL_LIVE = URL_TEST = NewDelhiStatics.GetApiRestBaseUrl(serverConfig);
        }

        public override async Task Init()
        {
            // The null check lets Init run more than once safely: later calls neither replace the
            // client nor call base.Init again. BaseAddress comes from BASE_URL, which the
            // constructor has already set.
            if (_httpClient == null)
            {
                _httpClient = new HttpClient
                {
                    BaseAddress = new Uri(BASE_URL)
                };

                await base.Init();
            }
        }

        public async Task VerifyConnection()
        {
            // The loop runs attempt 0 through 13, so there are at most 14 requests. The last one
            // is never retried. In the worst case there are 13 waits of 5 s, about 65 s, before
            // the final request.
            const int maxAttempts = 13;
            const int delaySeconds = 5;

            // Every pass either returns or throws, so the loop never ends by running out of
            // attempts.
            for (int attempt = 0; attempt <= maxAttempts; attempt++)
            {
                using HttpResponseMessage response = await Request(new QueryParameters
                {
                    EndPoint = "private/exchanges",
                    Method = HttpMethod.GET
                });

                // Only 401 Unauthorized is waited on and retried. Any other failing status goes
                // straight to EnsureSuccessStatusCode below.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt < maxAttempts)
                {
                    await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
                    continue;
                }

                // This throws HttpRequestException for any non-2xx status, including a 401 on the
                // final attempt.
                response.EnsureSuccessStatusCode();

                string resultJson = await response.Content.ReadAsStringAsync();
                var exchanges = SWSerializer.Deserialize<List<SWExchangeDTO>>(resultJson);

                // Only null is rejected; an empty exchanges list still counts as a working
                // connection.
                if (exchanges == null)
                {
                    throw new InvalidOperationException("NewDelhi did not return a valid exchanges response.");
                }

                return;
            }
        }

        protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
        {
            // Any other method throws before a request message is built or signed.
            if (qp.Method != HttpMethod.POST && qp.Method != HttpMethod.GET)
            {
                throw new NotImplementedException($"Unknown HttpMethod in {GetType().Name}");
            }

            using HttpRequestMessage request = CreateStandardRequestMessage(qp, false);

            // The body and headers are attached before signing, so the request is complete when
            // the signer sees it.
            AddJsonToPostIfNecessary(request, qp);
            AddHeadersToRequestIfPresent(request, qp);
            // The signer gets the same JSON text that was posted, or an empty string when there is
            // no body.
            _requestSigner.SignHttpRequest(request, qp.JsonToPost ?? "");

            // The request message is disposed when this method returns. The response is not, so
            // the caller owns it and must dispose it, as VerifyConnection does with using.
            return await _httpClient.SendAsync(request);
        }

        #region NewDelhi Endpoints


        /// <summary>
        /// The id goes into the path, and the POST carries no body.
        /// </summary>
        public async Task<BobDTO> CreateBobOnServerSide(int id)
        {
            var queryParameters = new QueryParameters { EndPoint = $"public/{id}", Method = HttpMethod.POST };

            var resp = await Query<BobDTO>(queryParameters);

            return resp.Result;
        }

        public async Task<List<RttStats>> GetExchangeLatencies()
        {
            var queryParameters = new QueryParameters { EndPoint = $"debug/latencies", Method = HttpMethod.GET };

            var resp = await Query<List<RttStats>>(queryParameters);

            return resp.Result;
        }

        /// <summary>
        /// Same endpoint that VerifyConnection polls, but called once through Query, with no wait
        /// on 401.
        /// </summary>
        public async Task<List<SWExchangeDTO>> GetSWExchangeDTOs()
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"private/exchanges",
                Method = HttpMethod.GET,
            };

            var resp = await Query<List<SWExchangeDTO>>(queryParameters);

            return resp.Result;
        }

        public async Task<SWExchangeDTO> CreateSWExchangeOnServerSide(string uniqueId)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"private/{uniqueId}/load",
                Method = HttpMethod.POST,
            };

            var resp = await Query<SWExchangeDTO>(queryParameters);

            return resp.Result;
        }

        #region Algo Bots

        /// <summary>
        /// The bot parameters are posted as JSON, and the server's creation feedback is returned.
        /// </summary>
        public async Task<BotCreationFeedback> CreateBot(SpreaderBotParametersDTO parms)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"bots/create/spreader",
                Method = HttpMethod.POST,
                JsonToPost = SWSerializer.SerializeIgnoreNull(parms)
            };

            var resp = await Query<BotCreationFeedback>(queryParameters);

            return resp.Result;
        }

        /// <summary>
        /// Differs from StartRunningBot only in the route, start-monitoring instead of start.
        /// </summary>
        public async Task<bool> StartMonitoringBot(Guid guid)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"bots/{guid}/start-monitoring",
                Method = HttpMethod.POST,
            };

            var resp = await Query<bool>(queryParameters);

            return resp.Result;
        }

        public async Task<bool> StartRunningBot(Guid guid)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"bots/{guid}/start",
                Method = HttpMethod.POST,
            };

            var resp = await Query<bool>(queryParameters); ;

            return resp.Result;
        }

        public async Task<bool> StopBot(Guid guid)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"bots/{guid}/stop",
                Method = HttpMethod.POST,
            };

            var resp = await Query<bool>(queryParameters);

            return resp.Result;
        }

        /// <summary>
        /// The edited parameters go in the body. The result is a list of validation feedback items,
        /// not a bool.
        /// </summary>
        public async Task<List<ValidationFeedback>> EditBot(EditSpreaderBotParametersDTO parms)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"bots/edit",
                Method = HttpMethod.POST,
                JsonToPost = SWSerializer.SerializeIgnoreNull(parms)
            };

            var resp = await Query<List<ValidationFeedback>>(queryParameters);

            return resp.Result;
        }

        #endregion

        #region algos

        public async Task<AlgoCreationFeedback> CreateAlgo(ExecutionAlgoParameters parms, ExecutionAlgoName name)
        {
            // If name matches no declared member, for example a number cast to the enum, First
            // throws InvalidOperationException before any request is sent. A member declared as
            // Foo gives the route algos/create/foo.
            var queryParameters = new QueryParameters
            {
                // The name as first declared: ToString may give any alias of the value, and the
                // routes use these names.
                EndPoint = $"algos/create/{typeof(ExecutionAlgoName).GetFields(BindingFlags.Public | BindingFlags.Static).First(f => (ExecutionAlgoName)f.GetValue(null)! == name).Name.ToLower()}",
                Method = HttpMethod.POST,
            };

            parms.SymbolSW = parms.SymbolSW;
            // parms is serialized here, so changes made to it after this line are not sent.
            queryParameters.JsonToPost = SWSerializer.SerializeIgnoreNull(parms);

            var resp = await Query<AlgoCreationFeedback>(queryParameters);

            return resp.Result;
        }

        public async Task<bool> StartAlgo(Guid guid)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"algos/{guid}/start",
                Method = HttpMethod.POST,
            };

            var resp = await Query<bool>(queryParameters);

            return resp.Result;
        }

        public async Task<bool> StopAlgo(Guid guid)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"algos/{guid}/stop",
                Method = HttpMethod.POST,
            };

            var resp = await Query<bool>(queryParameters);

            return resp.Result;
        }

        /// <summary>
        /// Same bodiless POST pattern as StartAlgo and StopAlgo, on the archive route.
        /// </summary>
        public async Task<bool> ArchiveAlgo(Guid guid)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"algos/{guid}/archive",
                Method = HttpMethod.POST,
            };

            var resp = await Query<bool>(queryParameters);

            return resp.Result;
        }

        /// <summary>
        /// The description is wrapped in a SendAlgoLogsRequest, so a request object is posted even
        /// when userDescription is null.
        /// </summary>
        public async Task<SendAlgoLogsFeedback> SendAlgoLogs(Guid guid, string? userDescription)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"algos/{guid}/email-logs",
                Method = HttpMethod.POST,
                JsonToPost = SWSerializer.SerializeIgnoreNull(new SendAlgoLogsRequest { UserDescription = userDescription })
            };

            var resp = await Query<SendAlgoLogsFeedback>(queryParameters);

            return resp.Result;
        }

        /// <summary>
        /// The result is returned as a string, as deserialized by Query&lt;string&gt;, not as a
        /// typed model.
        /// </summary>
        public async Task<string> GetHistoricalAlgo(Guid guid)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"algos/{guid}/historical",
                Method = HttpMethod.GET,
            };

            var resp = await Query<string>(queryParameters);

            return resp.Result;
        }

        /// <summary>
        /// Not tied to a guid; returns overviews for the algos listed at algos/cached.
        /// </summary>
        public async Task<List<AlgoOverview>> GetCachedAlgos()
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"algos/cached",
                Method = HttpMethod.GET,
            };

            var resp = await Query<List<AlgoOverview>>(queryParameters);

            return resp.Result;
        }

        #endregion

        #region Automations

        /// <summary>
        /// Each automation route puts automationModelId in the path. Those that send no body pass
        /// only the id.
        /// </summary>
        public async Task<bool> StartAutomationProcesses(Guid automationModelId)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"automations/{automationModelId}/start",
                Method = HttpMethod.POST,
            };

            var resp = await Query<bool>(queryParameters);

            return resp.Result;
        }

        public async Task<bool> DisableAutomation(Guid automationModelId)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"automations/{automationModelId}/disable",
                Method = HttpMethod.POST,
            };

            var resp = await Query<bool>(queryParameters);

            return resp.Result;
        }

        public async Task<bool> TryStopAndRemoveAutomation(Guid automationModelId)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"automations/{automationModelId}/remove",
                Method = HttpMethod.POST,
            };

            var resp = await Query<bool>(queryParameters);

            return resp.Result;
        }

        /// <summary>
        /// Although it reads data, this route is called with POST and no body.
        /// </summary>
        public async Task<AutomationModel> GetLatestAutomationModel(Guid automationModelId)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"automations/{automationModelId}/get",
                Method = HttpMethod.POST,
            };

            var resp = await Query<AutomationModel>(queryParameters);

            return resp.Result;
        }

        public async Task<List<AutomationLogItemBase>> GetAutomationLogs(Guid automationModelId, bool recentOnly)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"automations/{automationModelId}/logs",
                Method = HttpMethod.GET,
            };
            // recentOnly is sent twice with the same value: as a query parameter named recentOnly
            // and as the only member of the JSON body built below.
            queryParameters.Parameters.Add(nameof(recentOnly), recentOnly);
            queryParameters.JsonToPost = SWSerializer.SerializeIgnoreNull(new { recentOnly });

            var resp = await Query<List<AutomationLogItemBase>>(queryParameters);

            return resp.Result;
        }

        public async Task<List<KeyValuePair<AutomationNotReadyReason, object>>> GetAutomationNotReadyReason(Guid automationModelId)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"automations/{automationModelId}/notReadyReason",
                Method = HttpMethod.GET,
            };

            var resp = await Query<List<KeyValuePair<AutomationNotReadyReason, object>>>(queryParameters);

            return resp.Result;
        }

        public async Task<AutomationRevisionValidationResult> ValidateRevision(Guid automationModelId, AutomationModelRevision newAutomationModelRevision)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = $"automations/{automationModelId}/validateRevision",
                Method = HttpMethod.GET,
            };
            // The revision is posted inside an anonymous object whose single member is
            // newAutomationModelRevision, not as the bare revision.
            queryParameters.JsonToPost = SWSerializer.SerializeIgnoreNull(new { newAutomationModelRevision });

            var resp = await Query<AutomationRevisionValidationResult>(queryParameters);

            return resp.Result;
        }

        public async Task<AutomationModel?> CreateAutomation(AutomationParameters parameters)
        {
            var queryParameters = new QueryParameters
            {
                EndPoint = "automations/create",
                Method = HttpMethod.POST,
                JsonToPost = SWSerializer.SerializeIgnoreNull(parameters)
            };
            // The result type is nullable, so callers must handle a null automation model.
            var resp = await Query<AutomationModel?>(queryParameters);

            return resp.Result;
        }

        #endregion

        #endregion


        /// <summary>
        /// Values from parameters are merged into any query the endpoint already has, and a key
        /// already present is overwritten. For example, endpoint x?a=1 with {a:2, b:3} ends with
        /// the query a=2&amp;b=3.
        /// </summary>
        private string BuildUrl(string endpoint, Dictionary<string, string> parameters)
        {
            var fullUrl = new UriBuilder(BASE_URL + endpoint);
            var query = System.Web.HttpUtility.ParseQueryString(fullUrl.Query);

            foreach (var param in parameters)
            {
                query[param.Key] = param.Value;
            }

            fullUrl.Query = query.ToString();
            return fullUrl.ToString();
        }

        /// <summary>
        /// The empty override means a 2xx reply is never turned into an exchange error because of
        /// what its body contains.
        /// </summary>
        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>
            (QueryResponseBase<T> qrb, QueryParameters qp)
        { }

        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>
            (QueryResponseBase<T> qrb, QueryParameters qp)
        {
            // NewDelhi error bodies are not parsed. The raw response text becomes the error
            // message as it stands.
            qrb.ExchangeError.ExchangeErrorMessage = qrb.ExchangeError.ExchangeErrorResponseString;
        }
    }
}
