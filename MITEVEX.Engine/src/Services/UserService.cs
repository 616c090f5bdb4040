/*
 * Handles user account work for the client, mostly by forwarding to the web service: login, guest
 * login and session creation with app version and IP location attached, registration and OTP
 * setup, acknowledgement of terms of service and billing policy, and computer authorisation. It
 * also keeps one in-memory email verification code. SendVerificationEmail creates that code and
 * ValidateVerificationEmail checks it, so both calls must reach the same instance. Guest-login
 * failures and computer authorisation keys are sent out through the email service.
 */
using System.Linq;
using System.Security.Cryptography;
using NuGet.Versioning;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Services;

public class UserService(
    IAppVersionProvider appUpdater,
    Emails.EmailService emailService,
    SW_WebService webService,
    ISystemService systemService) : IUserService
{
    private readonly IAppVersionProvider _appUpdater = appUpdater;
    private readonly Emails.EmailService _emailService = emailService;
    private readonly SW_WebService _webService = webService;
    private readonly ISystemService _systemService = systemService;

    /// <summary>
    /// Shared between SendVerificationEmail and ValidateVerificationEmail; each send overwrites the
    /// previous code, so only the latest one validates.
    /// </summary>
    private int _verificationCode;
    /// <summary>
    /// Stays at DateTime.MinValue until the first send, so validation fails before any code has
    /// been issued.
    /// </summary>
    private DateTime _verificationCodeTimeOut;

    /// <summary>
    /// The version falls back to "not installed" when none is found. The ip and location stay null
    /// when the IP lookup failed; otherwise location reads like "Paris, FR".
    /// </summary>
    public async Task<LoginResponse> Login(string email, string otp, Device device)
    {
        var version = _appUpdater.GetCurrentVersion()?.ToString() ?? "not installed";
        var ipInfo = await _systemService.GetCurrentIP();
        string? ip = null;
        string? location = null;
        if (ipInfo.Successful)
        {
            ip = ipInfo.Ip;
            location = $"{ipInfo.City}, {ipInfo.Country}";
        }
        return await _webService.Login(email, otp, _appUpdater.ApplicationId, version, ip, location, device);
    }

    /// <summary>
    /// Gathers the same version and IP details as Login and returns the session id that the web
    /// service creates for this computer.
    /// </summary>
    public async Task<int> CreateSession(int computerId)
    {
        var version = _appUpdater.GetCurrentVersion()?.ToString() ?? "not installed";
        var ipInfo = await _systemService.GetCurrentIP();
        string? ip = null;
        string? location = null;
        if (ipInfo.Successful)
        {
            ip = ipInfo.Ip;
            location = $"{ipInfo.City}, {ipInfo.Country}";
        }
        return await _webService.CreateSessionId(_appUpdater.ApplicationId, version, ip, location, computerId);
    }

    public async Task<LoginResponse> LoginAsGuest(Device device)
    {
        var version = _appUpdater.GetCurrentVersion()?.ToString() ?? "not installed";
        var ipInfo = await _systemService.GetCurrentIP();
        string? ip = null;
        string? location = null;
        if (ipInfo.Successful)
        {
            ip = ipInfo.Ip;
            location = $"{ipInfo.City}, {ipInfo.Country}";
        }
        return await _webService.LoginAsGuest(_appUpdater.ApplicationId, version, ip, location, device);
    }
    /// <summary>
    /// Starts with a fixed recipient and replaces it with the comma-split list from the
    /// "EmailAddressesForErrors" config value; any failure in fetching or splitting keeps the fixed
    /// recipient. Entries are not trimmed, so "a, b" yields " b" with a leading space.
    /// </summary>
    public async Task SendGuestLoginFailedEmail(string? deviceId, string issue, int score)
    {
        var emailString = "errors@tradingdesk.example";
        var to = new List<string>() { emailString };

        try
        {
            var value = await _webService.GetConfigValue("EmailAddressesForErrors");
            to = value.Split(",").ToList();
        }
        catch
        {
        }
        var body = $"Failed to sign guest in. DeviceId: {deviceId}. Suspects: {issue}. Risk score: {score}";

        await _emailService.SendEmail(to, [], "Guest Login Failed", body);
    }

    public async Task<Computer> AddComputer(string email, string computerName, Device currentDevice)
    {
        return await _webService.AddComputer(computerName, currentDevice);
    }

    /// <summary>
    /// A new random GUID is emailed to the user and then recorded against the computer id on the
    /// server.
    /// </summary>
    public async Task SendAuthorisationEmailAndSetAuthorisationKey(string email, string computerName, int computerId)
    {
        var authorisationKey = Guid.NewGuid();
        await _emailService.SendComputerAuthorizationEmail(email, computerName, authorisationKey);
        await _webService.SetComputerAuthorizationKey(computerId, authorisationKey);
    }

    public Task<bool> IsPCAuthorised(int computerId)
    {
        return _webService.IsComputerAuthorized(computerId);
    }

    public Task<DeviceComponents> GetDeviceComponents()
    {
        return _webService.GetDeviceComponents();
    }

    public async Task<bool> AcknowledgeTermsOfService(int tosVersion)
    {
        return await _webService.AcknowledgeTermsOfService(tosVersion);
    }

    /// <summary>
    /// Returns null, without calling the web service, when no current app version is available.
    /// </summary>
    public async Task<CheckTermsOfServiceResponse?> UserHasAcknowledgedRequiredTermsOfService(int appId)
    {
        var version = _appUpdater.GetCurrentVersion();
        if (version == null)
        {
            return null;
        }
        var result = await _webService.HasAcceptedRelevantTermsOfService(appId, version);
        return result;
    }

    public Task<TermsOfServiceVersion> GetRequiredTermsOfService(int appId, SemanticVersion currentVersion)
    {
        return _webService.GetRequiredTermsOfService(appId, currentVersion);
    }

    /// <summary>
    /// Registration is confirmed by reading the user back. It throws if the user is missing or has
    /// no authentication configured, even when the register call itself returned normally.
    /// </summary>
    public async Task RegisterUser(int tosVersionId, string email, string name, string surname, string affiliateCode, OTPType otpType, string optKey, Device device)
    {
        await _webService.RegisterUser(tosVersionId, email, name, surname, affiliateCode, otpType, optKey, device);
        var exists = await _webService.UserExists(email);
        if (!exists.Exists)
        {
            throw new Exception("Registration failed - user does not exist");
        }
        if (!exists.AuthenticationConfigured)
        {
            throw new Exception("Registration failed - otp not configured");
        }

    }

    public Task SendVerificationEmail(string email, string userName)
    {
        GenerateNewVerificationCode();
        return _emailService.SendVerificationEmail(email, userName, _verificationCode.ToString());
    }

    public Task<UserExists> UserExists(string email)
    {
        return _webService.UserExists(email);
    }

    /// <summary>
    /// The code stays valid up to and including the timeout instant, since only a strictly later
    /// time fails; this gives five minutes from the send.
    /// </summary>
    public Task<bool> ValidateVerificationEmail(int code)
    {
        if (DateTime.Now > _verificationCodeTimeOut)
        {
            return Task.FromResult(false);
        }

        return Task.FromResult(code == _verificationCode);
    }

    public Task<bool> ValidateYubikeyOTP(string token)
    {
        return _webService.ValidateYubikey(token);
    }

    private void GenerateNewVerificationCode()
    {
        DateTime now = DateTime.Now;
        // GetInt32 excludes its upper bound, so codes run from 1111 to 9998 and are always four
        // digits.
        _verificationCode = RandomNumberGenerator.GetInt32(1111, 9999); // (1111 - 9999)
        _verificationCodeTimeOut = now.AddMinutes(5);
    }

    public Task<bool> CheckAffiliateCodeStatus(string affiliateCode)
    {
        return _webService.CheckAffiliateCodeStatus(affiliateCode);
    }

    public Task<bool> UpdateUserOTPYB(string email, string otp)
    {
        return _webService.UpdateUserOTPYB(email, otp);
    }

    public Task<bool> UpdateUserOTPGA(string email, string token, string secret)
    {
        return _webService.UpdateUserOTPGA(email, token, secret);
    }
    public Task<bool> SetUserOTPGA(string email, string token, string secret)
    {
        return _webService.SetUserOTPGA(email, token, secret);
    }
    public Task<bool> SetUserOTPYB(string email, string otp)
    {
        return _webService.SetUserOTPYB(email, otp);
    }

    /// <summary>
    /// Raises AcknowledgedBillingPoliciesChanged after the web call returns, whatever its result;
    /// if the call throws, no event is raised.
    /// </summary>
    public async Task<bool> AcknowledgeCurrentBillingPolicy()
    {
        var result = await _webService.AcknowledgeCurrentBillingPolicy();
        AcknowledgedBillingPoliciesChanged?.Invoke(this, EventArgs.Empty);
        return result;
    }

    public event EventHandler? AcknowledgedBillingPoliciesChanged;
    public Task<List<AcknowledgedBillingPolicy>> GetAcknowledgedBillingPolicies()
    {
        return _webService.GetAcknowledgedBillingPolicies();
    }
}
