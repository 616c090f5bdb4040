/*
 * Client for a remote web service that keeps a bearer access token current and exposes calls for
 * login, registration, devices, terms of service, billing and payments. Most calls go through
 * MakeGetWebRequest or MakePostWebRequest. These build a query string with GetFullMethodUri,
 * optionally call ReAuthenticateIfNecessary and attach the token, then read the reply into T as
 * JSON or plain text, returning default on any failure. SendAuthenticated is a stricter path: it
 * throws on failure and refuses to send if the token's subject changed during re-authentication.
 * The token is held in a static field shared by every instance, and a one-shot timer runs
 * CheckTokenExpiry about once a minute. RenewToken and the sign-in prompt are serialized through
 * one semaphore, and authenticated calls expect Login, LoginAsGuest, SetAccessToken or a renewal
 * delegate to have supplied a token first.
 */
using NuGet.Versioning;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Engine.Network.Authentication;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace MITEVEX.Engine.Services
{
    /// <summary>
    /// Each instance owns an expiry timer and a long-lived HttpClient, both released by Dispose,
    /// while the token itself lives in a static field outside any one instance.
    /// </summary>
    public class SW_WebService : IBillingWebservice, IDisposable, INewDelhiClientKeyRegistrar
    {
        /// <summary>
        /// The engine setting WebServiceBaseAddress, read once when the service is made.
        /// </summary>
        private readonly string _base;

        /// <summary>
        /// Asked to prompt the user to sign in again, only from ReAuthenticateIfNecessary, and only
        /// when no usable token exists and no renewal delegate is set.
        /// </summary>
        private readonly IReAuthenticationService _reAuthenticationService;

        private readonly ILogger _logger;
        private readonly IEngineSettingsService _engineSettingsService;
        /// <summary>
        /// Timer armed for a single tick with no period; CheckTokenExpiry rearms it in its finally
        /// block, so one timer tick never starts before the previous check has finished.
        /// </summary>
        private Timer? _checkTokenExpiryTimer;
        /// <summary>
        /// How close to expiry CheckTokenExpiry starts acting: a token whose exp is 12:10 UTC is
        /// renewed or refreshed on any tick at or after 11:55.
        /// </summary>
        private const int _tokenBufferMinutes = 15;
        /// <summary>
        /// Gap between the end of one expiry check and the next timer tick.
        /// </summary>
        private const int _tokenCheckIntervalMilliseconds = 60000;

        /// <summary>
        /// Static, so every instance reads and writes the same token; null means nobody is signed
        /// in. It is written by the login methods, SetAccessToken, RenewToken, the refresh in
        /// CheckTokenExpiry and ClearToken.
        /// </summary>
        private static string? _token;
        /// <summary>
        /// When set, CheckTokenExpiry and ReAuthenticateIfNecessary go through RenewToken with this
        /// delegate instead of refreshing via the service or prompting the user.
        /// </summary>
        private Func<Task<string>>? _tokenRenewal;

        /// <summary>
        /// Used only by SendAuthenticated. Redirects are not followed, so a 3xx reply reaches
        /// EnsureSuccessStatusCode and fails the call, and pooled connections are replaced after
        /// two minutes.
        /// </summary>
        private readonly HttpClient _authenticatedClient;
        /// <summary>
        /// Single-slot gate shared by RenewToken and the sign-in prompt in
        /// ReAuthenticateIfNecessary, so at most one renewal or prompt runs at a time.
        /// </summary>
        private SemaphoreSlim _semaphore;

        /// <summary>
        /// May be null or already expired; callers get the raw shared value.
        /// </summary>
        internal string? AccessToken => _token;

        /// <summary>
        /// Sends one JSON request with the current token and returns the reply read as T. Unlike
        /// the Make helpers it throws instead of returning default: a non-success status raises
        /// HttpRequestException, and a JSON null body raises InvalidDataException.
        /// </summary>
        internal async Task<T> SendAuthenticated<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
        {
            var invocationToken = _token;
            // Subject of the token in force before any re-authentication; with no token at this
            // point owner stays null and the check below rejects the call.
            var owner = invocationToken == null ? null : new JwtSecurityToken(invocationToken).Subject;
            // May renew the token or prompt for sign-in, either of which can replace the token
            // with one for a different account.
            await ReAuthenticateIfNecessary();
            cancellationToken.ThrowIfCancellationRequested();
            var bearerToken = _token;
            // Sends only if the token after re-authentication names the same subject as before.
            // For example, a token for subject A replaced by one for B during a prompt fails the
            // call as Unauthorized rather than acting for B; an empty subject is refused too.
            if (string.IsNullOrEmpty(owner) || bearerToken == null || new JwtSecurityToken(bearerToken).Subject != owner)
            {
                throw new HttpRequestException("The signed-in account changed before the request was sent.", null, HttpStatusCode.Unauthorized);
            }
            // The header is set on the message rather than on the shared client's defaults, so
            // concurrent calls carrying different tokens do not interfere.
            using var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            // With a null body the request carries no content at all.
            if (body != null) request.Content = JsonContent.Create(body);
            using var response = await _authenticatedClient.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            // A JSON null body deserializes to null, which the next line turns into an exception.
            var result = await response.Content.ReadFromJsonAsync<T>(cancellationToken);
            return result ?? throw new System.IO.InvalidDataException("The WebService returned an empty response.");
        }

        public SW_WebService(ILogger logger, IReAuthenticationService reAuthenticationService, IEngineSettingsService engineSettingsService)
        {
            _base = engineSettingsService.GetEngineSettingsClone().WebServiceBaseAddress;
            _authenticatedClient = new HttpClient(new SocketsHttpHandler
                {
                    PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                    AllowAutoRedirect = false
                })
            {
                // new Uri throws here if the setting is not an absolute URI, so the constructor
                // fails before any field below is assigned.
                BaseAddress = new Uri(_base),
                Timeout = TimeSpan.FromSeconds(30)
            };
            _semaphore = new SemaphoreSlim(1);
            _reAuthenticationService = reAuthenticationService;
            _logger = logger;
            _engineSettingsService = engineSettingsService;
            // Created disarmed; the bang silences the nullability mismatch between the handler's
            // object parameter and TimerCallback's object? parameter.
            _checkTokenExpiryTimer = new Timer(CheckTokenExpiryTimer_Tick!);
            // First tick one interval after construction, with no repeat; later ticks are
            // scheduled by CheckTokenExpiry.
            _checkTokenExpiryTimer?.Change(_tokenCheckIntervalMilliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// async void because TimerCallback returns void; CheckTokenExpiry catches and logs the
        /// failures of its own checks.
        /// </summary>
        private async void CheckTokenExpiryTimer_Tick(object state)
        {
           await CheckTokenExpiry();
        }

        /// <summary>
        /// Runs on each tick to choose among renewal, forced re-authentication and a service
        /// refresh, depending on how near the token's expiry is. With no token it only rearms the
        /// timer.
        /// </summary>
        internal async Task CheckTokenExpiry()
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(_token))
                {
                    // Parses the JWT without checking its signature; ValidTo is the exp claim as a
                    // UTC time.
                    var interModel = new JwtSecurityToken(_token);
                    // A renewal delegate takes priority over both branches below: a token within
                    // 15 minutes of expiry, or already expired, goes to RenewToken, and the
                    // service refresh is not used.
                    if(_tokenRenewal != null && interModel.ValidTo <= SWDateTime.UTCNow.AddMinutes(_tokenBufferMinutes))
                    {
                        // Passing the token just read lets RenewToken skip the delegate if another
                        // caller has already replaced it.
                        await RenewToken(_token);
                        return;
                    }

                    // Reached only when no renewal delegate is set.
                    if (interModel.ValidTo <= SWDateTime.UTCNow)
                    {
                        await _logger.Warn("Token has already expired. Asking user to log back in");
                        try
                        {
                            // With an expired token this enters the semaphore-guarded prompt in
                            // ReAuthenticateIfNecessary.
                            await ReAuthenticateIfNecessary();
                        }
                        catch (TimeoutException)
                        {
                            // The semaphore timeout is rethrown to the outer catch, which logs it
                            // and lets the application keep running.
                            throw;
                        }
                        catch (Exception)
                        {
                            const string exitMessage = "Token expired before main UI was created. Could not re-authenticate. Closing application.";
                            await _logger.Error(exitMessage, nameof(CheckTokenExpiry));
                            // Any other failure ends the process immediately, without running
                            // finally blocks, so the timer is not rearmed.
                            Environment.FailFast(exitMessage);
                        }
                    }
                    else if (interModel.ValidTo <= SWDateTime.UTCNow.AddMinutes(_tokenBufferMinutes))
                    {
                        // The token is still valid but inside the buffer. For example, with 10
                        // minutes left it is refreshed from the service using the still-valid
                        // token.
                        await _logger.Info("Access token expiring soon. Refreshing the token.");
                        // MakeGetWebRequest returns null on any failure, so a failed refresh keeps
                        // the current token and the next tick retries. A token replaced meanwhile
                        // by another caller is not overwritten.
                        var currentToken = _token;
                        var refreshedToken = await MakeGetWebRequest<string>("/refreshToken", [], true);
                        if (!String.IsNullOrWhiteSpace(refreshedToken))
                        {
                            Interlocked.CompareExchange(ref _token, refreshedToken, currentToken);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                try
                {
                    // A failure while logging is swallowed as well, so no exception leaves this
                    // method.
                    await _logger.Error($"Failed to get refresh token. {exception.Message}", nameof(CheckTokenExpiry));
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Schedules the next single tick; an ObjectDisposedException from a disposed timer
                // is ignored, so a check still running at disposal ends quietly.
                try { _checkTokenExpiryTimer?.Change(_tokenCheckIntervalMilliseconds, Timeout.Infinite); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// GET helper that catches every exception and returns default(T) on any exception,
        /// non-success status or unreadable body. A false, 0 or null result can therefore be either
        /// the service's answer or a failure. Exceptions are logged at Debug level with the calling
        /// member's name.
        /// </summary>
        private async Task<T?> MakeGetWebRequest<T>(string method, Dictionary<string, object> uriParameters, bool authenticated = false, [CallerMemberName] string caller = null!)
        {
            try
            {
                if (authenticated)
                {
                    // Runs before the header is built, so the header carries any token obtained
                    // here.
                    await ReAuthenticateIfNecessary();
                }
                using HttpClient client = new HttpClient();
                // Each call creates its own client with the default handler, which follows
                // redirects and uses the default 100-second timeout, unlike the shared client used
                // by SendAuthenticated.
                client.BaseAddress = new Uri(_base);
                if (authenticated)
                {
                    // The token is read here, after re-authentication; unauthenticated calls send
                    // no Authorization header.
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + _token);
                }

                // Appends the escaped query; for example "/userExists" with email "a b@x" becomes
                // "/userExists?email=a%20b%40x".
                method = GetFullMethodUri(method, uriParameters);
                var result = await client.GetAsync(method);
                if (result.IsSuccessStatusCode)
                {
                    // GetValues throws when the response has no Content-Type header, which lands
                    // in the catch and yields default.
                    var contentTypeHeader = result.Content.Headers.GetValues("Content-Type").First();
                    var stringResult = await result.Content.ReadAsStringAsync();
                    // A JSON reply goes to SWSerializer, and any other content type is passed as
                    // raw text to ConversionHelper.TryParseInto.
                    if (contentTypeHeader.StartsWith("application/json"))
                    {
                        return SWSerializer.Deserialize<T>(stringResult);
                    }
                    else if (ConversionHelper.TryParseInto<T>(stringResult, out var tResult))
                    {
                        return tResult;
                    }
                    else
                    {
                        // Neither reader accepted the body, so it is logged and the method falls
                        // through to default.
                        await _logger.Error($"Error reading response from web service call: {await result.Content.ReadAsStringAsync()}", nameof(MakeGetWebRequest));
                    }
                }
            }
            catch (Exception exception)
            {
                try
                {
                    // Logged at Debug level, whereas the POST helper logs failures at Error level.
                    await _logger.Debug($"Caller: {caller}, Ex:{exception}");
                }
                catch (Exception)
                {

                }
            }

            return default;
        }
        
        /// <summary>
        /// POST counterpart of MakeGetWebRequest with the same failure rule of returning default.
        /// Parameters go in the query string and bodyData is sent as JSON, so a null bodyData is
        /// posted as a JSON null.
        /// </summary>
        protected async Task<T?> MakePostWebRequest<T>(string method, Dictionary<string, object>? uriParameters, object? bodyData = null, bool authenticated = false, [CallerMemberName] string caller = null!)
        {
            try
            {
                if (authenticated)
                {
                    await ReAuthenticateIfNecessary();
                }
                using HttpClient client = new HttpClient();
                client.BaseAddress = new Uri(_base);
                if (authenticated)
                {
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + _token);
                }
                // Query and body are independent; RegisterUser, for example, sends the user fields
                // as query parameters and only the device as the body.
                method = GetFullMethodUri(method, uriParameters);
                var result = await client.PostAsJsonAsync(method, bodyData);
                if (result.IsSuccessStatusCode)
                {
                    var contentTypeHeader = result.Content.Headers.GetValues("Content-Type").First();
                    var stringResult = await result.Content.ReadAsStringAsync();
                    if (contentTypeHeader.StartsWith("application/json"))
                    {
                        return SWSerializer.Deserialize<T>(stringResult);
                    }
                    else if (ConversionHelper.TryParseInto<T>(stringResult, out var tResult))
                    {
                        return tResult;
                    }
                    else
                    {
                        await _logger.Error($"Error reading response from web service call: {await result.Content.ReadAsStringAsync()}", nameof(MakePostWebRequest));
                    }
                }
            }
            catch (Exception exception)
            {
                try
                {
                    // Logged at Error level with the calling member's name.
                    await _logger.Error(exception, caller);
                }
                catch (Exception)
                {

                }
            }

            return default;
        }

        /// <summary>
        /// Makes sure an unexpired token exists before a request. It returns at once for a valid
        /// token, goes through RenewToken when a renewal delegate is set, and otherwise prompts the
        /// user under the semaphore and then checks again.
        /// </summary>
        private async Task ReAuthenticateIfNecessary(int retryCount = 0)
        {
            // No buffer here, unlike CheckTokenExpiry: a token one second before its exp still
            // counts as valid.
            if (_token != null && new JwtSecurityToken(_token).ValidTo > SWDateTime.UTCNow)
                return;

            if (_tokenRenewal != null)
            {
                // RenewToken throws on an unusable renewal result, and that exception reaches the
                // caller of this method.
                await RenewToken(_token!);
                return;
            }

            // Waits up to 10 seconds for another renewal or prompt to finish; on timeout the
            // caller gets a TimeoutException.
            if (!await _semaphore.WaitAsync(10000))
            {
                throw new TimeoutException("Time out waiting for semaphore during re-authentication. This is most likely a time sync issue.");
            }
            try
            {
                // Checked again after entering, because whoever held the semaphore may already
                // have obtained a token.
                if (_token == null || new JwtSecurityToken(_token).ValidTo <= SWDateTime.UTCNow)
                {
                    await _logger.Debug("Asking user to log in again.");
                    // A failure of the prompt is logged below and not rethrown.
                    await _reAuthenticationService.RequestReAuthentication();
                }
            }
            catch (Exception)
            {
                await _logger.Error("Could not reauthenticate", nameof(ReAuthenticateIfNecessary));
            }
            finally
            {
                // Released even when the prompt fails, so later callers are not blocked.
                _semaphore.Release();
            }

            // Each retry starts from the top, so once a valid token exists it returns at once. If
            // the token stays unusable, the prompt runs six times in all (retryCount 0 through 5),
            // and then the method returns normally without a valid token.
            if (retryCount < 5)
            {
                await ReAuthenticateIfNecessary(++retryCount);
            }
        }

        /// <summary>
        /// Builds the path plus a query string, escaping both keys and values, and turns a null
        /// value into an empty string. For example, ("/x", {a: 1, b: null}) gives "/x?a=1&amp;b=";
        /// an empty dictionary leaves the path unchanged.
        /// </summary>
        private static string GetFullMethodUri(string method, Dictionary<string, object>? uriParameters)
        {
            if (uriParameters != null && uriParameters.Count > 0)
            {
                method += "?";
            }
            foreach (var uriParameter in uriParameters)
            {
                method += $"{Uri.EscapeDataString(uriParameter.Key)}={Uri.EscapeDataString(uriParameter.Value?.ToString() ?? string.Empty)}";
                // The separator follows every pair except the last; dictionary keys are unique, so
                // comparing keys finds the last pair.
                if(uriParameter.Key != uriParameters.Last().Key)
                {
                    method += "&";
                }
            }
            return method;
        }

        /// <summary>
        /// Once set, expiry handling uses RenewToken from then on; nothing in this class clears the
        /// delegate.
        /// </summary>
        public void SetTokenRenewal(Func<Task<string>> renewal) => _tokenRenewal = renewal;

        /// <summary>
        /// Replaces the token seen by every instance, since the field is static.
        /// </summary>
        public void SetAccessToken(string token) => _token = token;

        /// <summary>
        /// Serialized through the semaphore with no timeout. If the token no longer equals
        /// previousToken, another caller has already renewed it, and this returns without calling
        /// the delegate.
        /// </summary>
        internal async Task RenewToken(string previousToken)
        {
            await _semaphore.WaitAsync();
            try
            {
                if (_token != previousToken)
                {
                    return;
                }

                // Throws when no delegate is set, for example when this is called directly.
                var renewal = _tokenRenewal ?? throw new InvalidOperationException("Token renewal is not configured.");
                var renewedToken = await renewal();
                // Rejects a blank token or one that has already expired; a malformed token makes
                // the JWT constructor throw. In every case the current token is left as it was.
                if (string.IsNullOrWhiteSpace(renewedToken)
                    || new JwtSecurityToken(renewedToken).ValidTo <= SWDateTime.UTCNow)
                {
                    throw new InvalidOperationException("Token renewal did not return a valid access token.");
                }

                // Written while the semaphore is held, so no other renewal can interleave with it.
                _token = renewedToken;
            }
            finally
            {
                // Released on success and on failure alike.
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Posts to the same /createLoginSession endpoint as CreateSessionId, but with appId fixed
        /// at 3, the device as the body and a LoginResponse expected. A null ipAddress or location
        /// is still sent, as an empty value.
        /// </summary>
        public Task<LoginResponse?> CreateNewDelhiSession(
            string version,
            string ipAddress,
            string location,
            Device device)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "appId", 3 },
                { "version", version },
                { "ipAddress", ipAddress  ?? "" },
                { "location", location  ?? "" }
            };
            return MakePostWebRequest<LoginResponse>(
                "/createLoginSession",
                uriParameters,
                device,
                authenticated: true);
        }

        /// <summary>
        /// Stops the expiry timer and the shared client; the per-call clients are disposed by their
        /// own using statements. The static token is left in place, so other instances still see
        /// it.
        /// </summary>
        public void Dispose()
        {
            _checkTokenExpiryTimer!.Dispose();
            _authenticatedClient.Dispose();
        }

        public void ClearToken()
        {
            // Clears the token for every instance; the next authenticated call finds no token and
            // goes through ReAuthenticateIfNecessary.
            _token = null;
        }

        /// <summary>
        /// Unauthenticated post of the email and one-time code. Only a non-blank AccessToken in the
        /// reply replaces the shared token, so a failed login keeps any previous token.
        /// </summary>
        public async Task<LoginResponse?> Login(
            string email,
            string otp,
            int appId,
            string appVersion,
            string ipAddress,
            string location,
            Device device)
        {
            var loginRequest = new LoginRequest
            {
                Email = email,
                OTP = otp,
                AppId = appId,
                AppVersion = appVersion,
                IpAddress = ipAddress,
                Location = location,
                Device = device
            };
            // The empty collection adds no query string.
            var result = await MakePostWebRequest<LoginResponse?>("/login", [], loginRequest);
            if (!String.IsNullOrWhiteSpace(result?.AccessToken))
            {
                _token = result.AccessToken;                
            }
            return result;
        }

        /// <summary>
        /// Same flow as Login, but with a constant Key in place of user credentials.
        /// </summary>
        public async Task<LoginResponse?> LoginAsGuest(
            int appId,
            string appVersion,
            string ipAddress,
            string location,
            Device device)
        {
            var loginRequest = new GuestLoginRequest
            {
                Key = "<GUEST_LOGIN_KEY>",
                AppId = appId,
                IpAddress = ipAddress,
                Location = location,
                Device = device,
                AppVersion = appVersion
            };
            var result = await MakePostWebRequest<LoginResponse?>("/guestLogin", [], loginRequest);
            if (!String.IsNullOrWhiteSpace(result?.AccessToken))
            {
                _token = result.AccessToken;
            }
            return result;
        }

        /// <summary>
        /// Unauthenticated GET; null stands for both a missing reply and a failed call.
        /// </summary>
        public async Task<UserExists?> UserExists(string email)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "email", email }
            };
            return await MakeGetWebRequest<UserExists>("/userExists", uriParameters);
        }

        /// <summary>
        /// A failed call reads as false.
        /// </summary>
        public async Task<bool> CheckAffiliateCodeStatus(string affiliateCode)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "affiliateCode", affiliateCode }
            };
            return await MakeGetWebRequest<bool>("/checkAffiliateCodeStatus", uriParameters);
        }

        /// <summary>
        /// Every registration field goes in the query string, and only the device is posted as the
        /// body. otpType is sent through ToString, so a defined enum member goes out as its name.
        /// </summary>
        public Task<IxnorenUser?> RegisterUser(
            int tosVersionId,
            string email,
            string name,
            string surname,
            string affiliateCode,
            OTPType otpType,
            string otpKey,
            Device device)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "tosVersionId", tosVersionId },
                { "email", email },
                { "name", name },
                { "surname", surname },
                { "affiliateCode", affiliateCode },
                { "otpType", otpType },
                { "otpKey", otpKey },
            };
            return MakePostWebRequest<IxnorenUser>("/registerUser", uriParameters, device);
        }

        /// <summary>
        /// Posts with no body; only the query carries the new code.
        /// </summary>
        public Task<bool> UpdateUserAffiliate(string newCode)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "newCode", newCode }
            };
            return MakePostWebRequest<bool>("/updateUserAffiliate", uriParameters, null, authenticated: true);
        }


        /// <summary>
        /// Unauthenticated check; a failed call reads as false.
        /// </summary>
        public Task<bool> ValidateYubikey(string yubikeyCode)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "yubikeyCode", yubikeyCode }
            };
            return MakeGetWebRequest<bool>("/validateYubikey", uriParameters);
        }

        /// <summary>
        /// currentDevice may be null, in which case a JSON null is posted as the body.
        /// </summary>
        public async Task<Computer?> AddComputer(string computerName, Device? currentDevice)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "computerName", computerName }
            };
            return await MakePostWebRequest<Computer>("/addDevice", uriParameters, currentDevice, true);
        }

        /// <summary>
        /// A failed call comes back as null, the default for string.
        /// </summary>
        public async Task<string> GetConfigValue(string configKey)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "configKey", configKey }
            };
            return await MakeGetWebRequest<string>("/getConfigValue", uriParameters);
        }

        /// <summary>
        /// Sent without a token and without query parameters.
        /// </summary>
        public async Task<List<ExchangeErrorOverride>?> GetExchangeErrorOverrides()
        {
            return await MakeGetWebRequest<List<ExchangeErrorOverride>>("/getExchangeErrorOverrides", []);
        }

        /// <summary>
        /// The Guid goes out through ToString in its default hyphenated form.
        /// </summary>
        public async Task<bool> SetComputerAuthorizationKey(int computerId, Guid authKey)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "computerId", computerId },
                { "authKey", authKey }
            };
            return await MakePostWebRequest<bool>("/setComputerAuthKey", uriParameters, authenticated: true);
        }

        /// <summary>
        /// Requires a token; a failed call reads as not authorized.
        /// </summary>
        public async Task<bool> IsComputerAuthorized(int computerId)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "computerId", computerId }
            };
            return await MakeGetWebRequest<bool>("/computerAuthorized", uriParameters, true);
        }

        /// <summary>
        /// Sent without a token and without query parameters.
        /// </summary>
        public async Task<DeviceComponents?> GetDeviceComponents()
        {
            return await MakeGetWebRequest<DeviceComponents>("/getDeviceComponents", []);
        }

        /// <summary>
        /// An empty or null ipAddress or location is left out of the query rather than sent empty,
        /// unlike CreateNewDelhiSession. A failed call reads as session id 0.
        /// </summary>
        public async Task<int> CreateSessionId(int appId, string version, string ipAddress, string location, int computerId)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "appId", appId },
                { "version", version },
                { "computerId", computerId }
            };
            if (!string.IsNullOrEmpty(ipAddress))
            {
                uriParameters.Add("ipAddress", ipAddress);
            }
            if (!string.IsNullOrEmpty(location))
            {
                uriParameters.Add("location", location);
            }
            return await MakePostWebRequest<int>("/createLoginSession", uriParameters, authenticated: true);
        }

        /// <summary>
        /// Posts the whole signed-in user object as the JSON body.
        /// </summary>
        public async Task<SessionCheckinResult?> SessionCheckin(IxnorenUser signedInUser)
        {
            return await MakePostWebRequest<SessionCheckinResult>("/sessionCheckin", [], signedInUser, true);
        }

        /// <summary>
        /// Sent without a token, unlike UpdateUserOTPYB, which requires one.
        /// </summary>
        public async Task<bool> SetUserOTPYB(string email, string authKey)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "email", email },
                { "authKey", authKey }
            };
            return await MakePostWebRequest<bool>("/setUserOTPToYB", uriParameters);
        }

        /// <summary>
        /// Sent without a token, unlike UpdateUserOTPGA, which requires one.
        /// </summary>
        public async Task<bool> SetUserOTPGA(string email, string authKey, string secret)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "email", email },
                { "authKey", authKey },
                { "secret", secret }
            };
            return await MakePostWebRequest<bool>("/setUserOTPToGA", uriParameters);
        }

        /// <summary>
        /// Same parameters as SetUserOTPYB, but on a different path and with a token attached.
        /// </summary>
        public async Task<bool> UpdateUserOTPYB(string email, string authKey)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "email", email },
                { "authKey", authKey }
            };
            return await MakePostWebRequest<bool>("/updateUserOTPToYB", uriParameters, authenticated: true);
        }

        /// <summary>
        /// Same parameters as SetUserOTPGA, but on a different path and with a token attached.
        /// </summary>
        public async Task<bool> UpdateUserOTPGA(string email, string authKey, string secret)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "email", email },
                { "authKey", authKey },
                { "secret", secret }
            };
            return await MakePostWebRequest<bool>("/updateUserOTPToGA", uriParameters, authenticated: true);
        }

        /// <summary>
        /// The order list is posted as a JSON array; the empty dictionary adds no query string.
        /// </summary>
        internal async Task<bool> LogNewOrders(List<BillingNewOrder> orders)
        {
            var uriParameters = new Dictionary<string, object>(); // pass extra data like this if required
            return await MakePostWebRequest<bool>("/logOrders", uriParameters, orders, true);
        }

        /// <summary>
        /// The certificate is posted as the JSON body with a token; a failed call reads as false.
        /// </summary>
        public async Task<bool> AddUserAPICertificate(SWAPICertificate cert)
        {
            var uriParameters = new Dictionary<string, object>(); // pass extra data like this if required
            return await MakePostWebRequest<bool>("/addUserAPICertificate", uriParameters, cert, true);
        }

        /// <summary>
        /// Uses no bearer token; the request is signed by SWCryptographyService.SignECDSARequest
        /// using the engine settings. Unlike the helpers, a non-success status throws into the
        /// catch, and the reply is always read as JSON whatever its content type. On failure it
        /// logs and returns null.
        /// </summary>
        public async Task<SWAPICertificate?> GetLatestUserAPICertificateForServer(string serverName)
        {
            try
            {
                using HttpClient httpClient = new HttpClient();
                // The URL is built directly from the base address instead of through
                // GetFullMethodUri, with only the server name escaped.
                var url = $"{_base}/getLatestUserAPICertificateForServer?serverName={Uri.EscapeDataString(serverName)}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                SWCryptographyService.SignECDSARequest(request, "", _engineSettingsService);
                var response = await httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();
                var responseString = await response.Content.ReadAsStringAsync();
                return SWSerializer.Deserialize<SWAPICertificate?>(responseString);
            }
            catch (Exception exception)
            {
                await _logger.Error("An error occurred while getting API certificate: " + exception.Message, nameof(GetLatestUserAPICertificateForServer));
                return null;
            }
        }

        /// <summary>
        /// Wraps the key and its algorithm in one request body, posted with a token.
        /// </summary>
        public async Task<bool> AddUserAPIPublicKey(string publicKey, ApiKeyEncryptionAlgorithm algorithm)
        {
            var uriParameters = new Dictionary<string, object>(); // pass extra data like this if required
            var passData = new AddPublicKeyRequest
            {
                PublicKey = publicKey,
                EncryptionAlgorithm = algorithm
            };
            return await MakePostWebRequest<bool>("/addUserAPIPublicKey", uriParameters, passData, true);
        }

        /// <summary>
        /// A failed call comes back as null, the default for string.
        /// </summary>
        public async Task<string> GetLatestUserAPIPublicKey()
        {
            var uriParameters = new Dictionary<string, object>(); // pass extra data like this if required
            return await MakeGetWebRequest<string>("/getLatestUserAPIPublicKey", uriParameters, true);
        }

        public async Task<List<SWAPIPublicKey>> GetAPIPublicKeysForBillingAccount()
        {
            var uriParameters = new Dictionary<string, object>(); // pass extra data like this if required
            return await MakeGetWebRequest<List<SWAPIPublicKey>>("/getAPIPublicKeysForBillingAccount", uriParameters, true);
        }

        /// <summary>
        /// GET on the same path that RegisterAsync posts to.
        /// </summary>
        public Task<List<NewDelhiClientPublicKey>?> GetNewDelhiClientPublicKeys()
        {
            return MakeGetWebRequest<List<NewDelhiClientPublicKey>>(
                "/newdelhi/client-keys",
                [],
                authenticated: true);
        }

        /// <summary>
        /// Goes through SendAuthenticated, so unlike most calls here a failure throws instead of
        /// returning default.
        /// </summary>
        public async Task RegisterAsync(
            NewDelhiClientKeyRegistrationRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = await SendAuthenticated<NewDelhiClientKeyRegistrationResponse>(
                HttpMethod.Post,
                "/newdelhi/client-keys",
                request,
                cancellationToken);
            // A reply naming a different NewDelhiId or CredentialId than the one sent counts as
            // unconfirmed and throws.
            if (response == null ||
                response.NewDelhiId != request.NewDelhiId ||
                response.CredentialId != request.CredentialId)
                throw new InvalidOperationException(
                    "WebService did not confirm the NewDelhi credential registration.");
        }

        /// <summary>
        /// Posts the completed orders as a JSON array with a token; null stands for a failed call.
        /// </summary>
        internal async Task<UpdateCompletedOrdersResult?> ProcessCompletedOrders(List<CompletedOrder> orders)
        {
            var uriParameters = new Dictionary<string, object>(); // pass extra data like this if required
            return await MakePostWebRequest<UpdateCompletedOrdersResult>("/processCompletedOrders", uriParameters, orders, true);
        }

        /// <summary>
        /// The version is sent in full, including any prerelease label and build metadata, under
        /// the name currentVersion; GetRequiredTermsOfService uses appVersion for the same value.
        /// </summary>
        public async Task<CheckTermsOfServiceResponse?> HasAcceptedRelevantTermsOfService(int appId, SemanticVersion currentVersion)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "appId", appId },
                { "currentVersion", currentVersion.ToFullString()  }
            };
            return await MakeGetWebRequest<CheckTermsOfServiceResponse>("/hasAcceptedRelevantTOS", uriParameters, true);
        }

        /// <summary>
        /// Posts with no body; only the query carries the terms id.
        /// </summary>
        public Task<bool> AcknowledgeTermsOfService(int termsOfServiceId)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "termsOfServiceId", termsOfServiceId }
            };
            return MakePostWebRequest<bool>("/acknowledgeRelevantTermsOfService", uriParameters, null, true);
        }

        /// <summary>
        /// Posts with no body and no query parameters.
        /// </summary>
        public Task<bool> AcknowledgeCurrentBillingPolicy()
        {
            return MakePostWebRequest<bool>("/acknowledgeCurrentBillingPolicy", [], null, authenticated: true);
        }

        public Task<List<AcknowledgedBillingPolicy>?> GetAcknowledgedBillingPolicies()
        {
            return MakeGetWebRequest<List<AcknowledgedBillingPolicy>>(
                "/getAcknowledgedBillingPolicies",
                [],
                authenticated: true);
        }

        /// <summary>
        /// Sent without a token, unlike HasAcceptedRelevantTermsOfService.
        /// </summary>
        public Task<TermsOfServiceVersion?> GetRequiredTermsOfService(int appId, SemanticVersion currentVersion)
        {
            var uriParameters = new Dictionary<string, object>
            {
                { "appId", appId },
                { "appVersion", currentVersion.ToFullString() }
            };
            return MakeGetWebRequest<TermsOfServiceVersion>("/getRequiredTermsOfService", uriParameters);
        }

        internal async Task<AvailableCredits?> GetAvailableCredits()
        {
            return await MakeGetWebRequest<AvailableCredits>("/getAvailableCredits", [], true);
        }

        /// <summary>
        /// A failed call reads as 0.
        /// </summary>
        internal async Task<decimal> GetMinimumAmountDue()
        {
            return await MakeGetWebRequest<decimal>("/getMinimumAmountDue", [], true);
        }

        public Task<BillingAccount?> GetBillingAccount()
        {
            return MakeGetWebRequest<BillingAccount>("/getBillingAccount", [], true);
        }

        public async Task<List<BillingDeposit>?> GetRecentDeposits()
        {
            return await MakeGetWebRequest<List<BillingDeposit>>("/getRecentDeposits", [], true);

        }

        /// <summary>
        /// A failed call comes back as null, the default for a list.
        /// </summary>
        public Task<List<RunningDailyTallyItem>> GetRunningTally()
        {
            return MakeGetWebRequest<List<RunningDailyTallyItem>>("/getDailyTally", [], true);
        }

        /// <summary>
        /// Requires a token; null stands for a failed call.
        /// </summary>
        public async Task<RunningDailyTallyItem?> GetLatestRunningTotalItem()
        {
            return await MakeGetWebRequest<RunningDailyTallyItem?>("/getLatestRunningTotalItem", [], true);
        }

        /// <summary>
        /// ToShortDateString follows the current culture, so the query text depends on the
        /// machine's locale, for example month/day/year under en-US.
        /// </summary>
        public async Task<Statement?> GetStatement(DateTime startDate, DateTime endDate)
        {
            var uriParameters = new Dictionary<string, object>(); // pass extra data like this if required
            uriParameters.Add("startDate", startDate.ToShortDateString());
            uriParameters.Add("endDate", endDate.ToShortDateString());
            return await MakeGetWebRequest<Statement>("/getAccountStatement", uriParameters, true);
        }

        public Task<List<CreditsUsedByExchange>?> GetCreditsUsedByExchange()
        {
            return MakeGetWebRequest<List<CreditsUsedByExchange>>("/getDailyCreditsUsedByExchange", [], true);
        }

        public async Task<List<CreditsUsedByUser>?> GetDailyCreditsUsedByUser()
        {
            return await MakeGetWebRequest< List<CreditsUsedByUser>>("/getDailyCreditsUsedByUser", [], true);
        }

        public Task<UserAffiliates?> GetUserAffiliates()
        {
            return MakeGetWebRequest<UserAffiliates>("/getUserAffiliates", [], true);
        }

        /// <summary>
        /// The amount goes out through decimal.ToString, which uses the current culture's decimal
        /// separator.
        /// </summary>
        public async Task<PaymentRequestResult?> CreatePaymentRequest(string currency, decimal amountUSD)
        {
            var uriParameters = new Dictionary<string, object>(); // pass extra data like this if required
            uriParameters.Add("currency", currency);
            uriParameters.Add("amountUSD", amountUSD);
            return await MakePostWebRequest<PaymentRequestResult>("/createPaymentRequest", uriParameters, null, true);
        }

        /// <summary>
        /// Looks up one transaction by the id passed in, with a token.
        /// </summary>
        public async Task<PaymentStatusResult?> GetPaymentStatus(string alfaCoinsTransactionId)
        {
            var uriParameters = new Dictionary<string, object>(); // pass extra data like this if required
            uriParameters.Add("alfaCoinsTransactionId", alfaCoinsTransactionId);
            return await MakeGetWebRequest<PaymentStatusResult>("/getPaymentStatus", uriParameters, true);
        }

        /// <summary>
        /// Requires a token; the empty dictionary adds no query string.
        /// </summary>
        public async Task<List<OutstandingTransaction>?> GetAllIncompletePayments()
        {
            var uriParameters = new Dictionary<string, object>(); //pass extra data like this if required
            return await MakeGetWebRequest<List<OutstandingTransaction>>("/getAllIncompletePayments", uriParameters, true);
        }

        /// <summary>
        /// Requires a token; null stands for a failed call.
        /// </summary>
        public async Task<List<BillingDeposit>?> GetPaymentHistory()
        {
            var uriParameters = new Dictionary<string, object>(); // pass extra data like this if required
            return await MakeGetWebRequest<List<BillingDeposit>>("/getPaymentHistory", uriParameters, true);
        }
    }
}
