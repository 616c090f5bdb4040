// Stand-in for the trading program's sign-in and billing web service, which MITEVEX.Engine's
// SW_WebService calls (login, guest login, registration, devices, sessions, terms, billing). The
// real service can't be had, so this one keeps its own users, devices and sessions in memory
// (SignInState.cs) and answers the calls the sign-in, registration, device, terms and billing jobs
// make. Bearer tokens are HS256 JWTs with the user's e-mail as subject and a lifetime of
// --token-minutes (60 by default); an expired or foreign token gets 401. Billing answers as unpaid:
// no credits and a blocked billing account, until a test changes it through SignInState.SetBilling.
// It listens on 127.0.0.1 only; its port comes from --port or SIGN_IN_SERVICE_PORT, and 0 (the
// default) takes a free one.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using MITEVEX.WebService.Models;

namespace SignInService;

public static class SignInServiceApp
{
    /// <summary>
    /// The key the desktop app sends with a guest login.
    /// </summary>
    public const string DefaultGuestLoginKey = "<GUEST_LOGIN_KEY>";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration["port"] ?? builder.Configuration["SIGN_IN_SERVICE_PORT"] ?? "0";
        builder.WebHost.UseUrls($"http://127.0.0.1:{int.Parse(port)}");
        var tokenLifetime = TimeSpan.FromMinutes(double.Parse(builder.Configuration["token-minutes"] ?? "60"));
        var guestLoginKey = builder.Configuration["guest-login-key"] ?? DefaultGuestLoginKey;
        builder.Services.AddSingleton<SignInState>();
        builder.Services.AddSingleton(new TokenIssuer(tokenLifetime));

        var app = builder.Build();
        var state = app.Services.GetRequiredService<SignInState>();
        var tokens = app.Services.GetRequiredService<TokenIssuer>();
        // --user EMAIL:SECRET: a user who signs in with the codes of an authenticator app holding
        // the base32 SECRET. The authorisation mail can't be sent from here, so the devices this
        // user adds are authorised at once.
        if (builder.Configuration["user"]?.Split(':') is [var email, var secret])
        {
            state.Register(SignInState.CurrentTerms.Id, email, "Test", "User", OTPType.GoogleAuthenticator, secret);
            state.RequireAccount(email).DevicesAuthorisedOnAdd = true;
        }

        app.MapPost("/login", (LoginBody body) =>
        {
            var account = state.FindAccount(body.Email ?? "");
            if (account == null || Extensions.IsEmailGuestUser(account.User.Email) || !state.VerifyOneTimeCode(account, body.OTP ?? ""))
            {
                return new LoginResponse { Success = false, ResponseMessage = "The e-mail address or one-time code is not valid." };
            }
            return SignIn(account, state.FindComputer(account.User.Email, body.Device), body);
        });

        app.MapPost("/guestLogin", (LoginBody body) =>
        {
            if (body.Key != guestLoginKey || body.Device?.DeviceIdHash == null)
            {
                return new LoginResponse { Success = false, ResponseMessage = "Guest login is not available." };
            }
            var (account, computer) = state.GuestFor(body.Device);
            return SignIn(account, computer, body);
        });

        LoginResponse SignIn(SignInState.Account account, Computer? computer, LoginBody body)
        {
            var user = account.User;
            // A known device gets a session at once; an unknown one is added by the app first.
            user.SessionId = computer == null ? null : state.CreateSession(user.Email, computer.ComputerId, body.AppId, body.AppVersion ?? "", body.IpAddress, body.Location);
            user.SingedInDeviceId = computer?.ComputerId ?? 0;
            return new LoginResponse { Success = true, AccessToken = tokens.Issue(user.Email), User = user, Computer = computer };
        }

        app.MapGet("/userExists", (string email) => state.UserExists(email));

        app.MapPost("/registerUser", (int tosVersionId, string email, string name, string surname, string? affiliateCode, string otpType, string otpKey, Device device) =>
            Enum.TryParse<OTPType>(otpType, out var type) && state.Register(tosVersionId, email, name, surname, type, otpKey) is { } user
                ? Results.Json(user)
                : Results.BadRequest());

        app.MapGet("/getDeviceComponents", () => new DeviceComponents { MachineName = true, UserName = true, OSDescription = true, ProcessorCount = true });

        app.MapGet("/getRequiredTermsOfService", () => SignInState.CurrentTerms);

        // A value from the ConfigValues section of this service's settings (appsettings.json), or
        // 404 for a key it does not hold.
        app.MapGet("/getConfigValue", (string configKey) =>
            app.Configuration[$"ConfigValues:{configKey}"] is { } value ? Results.Json(value) : Results.NotFound());

        app.MapGet("/refreshToken", (HttpContext context) =>
            WithAccount(context, account => Results.Json(tokens.Issue(account.User.Email))));

        app.MapPost("/addDevice", (HttpContext context, string computerName, Device device) =>
            WithAccount(context, account => Results.Json(state.AddComputer(account.User.Email, computerName, device))));

        app.MapPost("/setComputerAuthKey", (HttpContext context, int computerId, Guid authKey) =>
            WithAccount(context, account => Results.Json(state.SetAuthorisationKey(account.User.Email, computerId, authKey))));

        app.MapGet("/computerAuthorized", (HttpContext context, int computerId) =>
            WithAccount(context, account => Results.Json(state.FindComputer(account.User.Email, computerId)?.IsAuthorized == true)));

        // The link in the device authorisation mail.
        app.MapGet("/authorizeDevice", (Guid authKey) =>
            state.AuthoriseWithKey(authKey) ? Results.Text("This device is now authorised.") : Results.NotFound());

        app.MapPost("/createLoginSession", (HttpContext context, int appId, string version, int computerId, string? ipAddress, string? location) =>
            WithAccount(context, account => state.FindComputer(account.User.Email, computerId) is { IsBlocked: false }
                ? Results.Json(state.CreateSession(account.User.Email, computerId, appId, version, ipAddress, location))
                : Results.BadRequest()));

        app.MapPost("/sessionCheckin", (HttpContext context) =>
            WithAccount(context, account => Results.Json(new { IsBillingAccountBlocked = account.BillingAccountBlocked })));

        app.MapGet("/hasAcceptedRelevantTOS", (HttpContext context) =>
            WithAccount(context, account => Results.Json(state.TermsState(account))));

        app.MapPost("/acknowledgeRelevantTermsOfService", (HttpContext context, int termsOfServiceId) =>
            WithAccount(context, account => Results.Json(state.AcceptTerms(account, termsOfServiceId))));

        app.MapPost("/acknowledgeCurrentBillingPolicy", (HttpContext context) =>
            WithAccount(context, account =>
            {
                state.AcknowledgeCurrentBillingPolicy(account);
                return Results.Json(true);
            }));

        app.MapGet("/getAcknowledgedBillingPolicies", (HttpContext context) =>
            WithAccount(context, account => Results.Json(account.AcknowledgedBillingPolicies)));

        app.MapGet("/getAvailableCredits", (HttpContext context) =>
            WithAccount(context, account => Results.Json(new { account.Credits, BpsToChargeInTenthsOfBps = 25 })));

        app.MapGet("/getMinimumAmountDue", (HttpContext context) =>
            WithAccount(context, _ => Results.Json(0m)));

        app.MapGet("/getBillingAccount", (HttpContext context) =>
            WithAccount(context, account => Results.Json(account.BillingAccount)));

        app.MapBilling(state, WithAccount);

        IResult WithAccount(HttpContext context, Func<SignInState.Account, IResult> action)
        {
            var email = tokens.Validate(context.Request.Headers.Authorization.ToString());
            var account = email == null ? null : state.FindAccount(email);
            return account == null ? Results.Unauthorized() : action(account);
        }

        return app;
    }

    /// <summary>
    /// The body of /login and /guestLogin.
    /// </summary>
    public sealed record LoginBody(string? Email, string? OTP, string? Key, int AppId, string? AppVersion, string? IpAddress, string? Location, Device Device);

    /// <summary>
    /// Issues and checks the bearer tokens, signed with a key made when the service starts.
    /// </summary>
    public sealed class TokenIssuer(TimeSpan lifetime)
    {
        private readonly SymmetricSecurityKey _key = new(RandomNumberGenerator.GetBytes(32));
        private readonly JwtSecurityTokenHandler _handler = new();

        public string Issue(string email) => _handler.WriteToken(new JwtSecurityToken(
            claims: [new Claim(JwtRegisteredClaimNames.Sub, email)],
            notBefore: DateTime.UtcNow.AddMinutes(-1),
            expires: DateTime.UtcNow.Add(lifetime),
            signingCredentials: new SigningCredentials(_key, SecurityAlgorithms.HmacSha256)));

        /// <summary>
        /// The subject of a valid, unexpired bearer token, or null.
        /// </summary>
        public string? Validate(string authorization)
        {
            const string prefix = "Bearer ";
            if (!authorization.StartsWith(prefix))
            {
                return null;
            }
            try
            {
                _handler.InboundClaimTypeMap.Clear();
                var principal = _handler.ValidateToken(authorization[prefix.Length..], new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = _key,
                    ClockSkew = TimeSpan.Zero
                }, out _);
                return principal.FindFirst(JwtRegisteredClaimNames.Sub)?.Value;
            }
            catch (SecurityTokenException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
