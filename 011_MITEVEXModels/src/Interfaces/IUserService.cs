using NuGet.Versioning;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
    /// <summary>
    /// Sign-in, registration, device and terms calls of the sign-in web service, with the app
    /// version, IP and location added.
    /// </summary>
    public interface IUserService
    {
        event EventHandler? AcknowledgedBillingPoliciesChanged;
        Task<LoginResponse> Login(string email, string otp, Device device);
        Task<int> CreateSession(int computerId);
        Task<LoginResponse> LoginAsGuest(Device device);
        Task SendGuestLoginFailedEmail(string? deviceId, string issue, int score);
        Task<Computer> AddComputer(string email, string computerName, Device currentDevice);
        Task SendAuthorisationEmailAndSetAuthorisationKey(string email, string computerName, int computerId);
        Task<bool> IsPCAuthorised(int computerId);
        Task<DeviceComponents> GetDeviceComponents();
        Task<bool> AcknowledgeTermsOfService(int tosVersion);
        Task<CheckTermsOfServiceResponse?> UserHasAcknowledgedRequiredTermsOfService(int appId);
        Task<TermsOfServiceVersion> GetRequiredTermsOfService(int appId, SemanticVersion currentVersion);
        Task RegisterUser(int tosVersionId, string email, string name, string surname, string affiliateCode, OTPType otpType, string optKey, Device device);
        Task SendVerificationEmail(string email, string userName);
        Task<UserExists> UserExists(string email);
        Task<bool> ValidateVerificationEmail(int code);
        Task<bool> ValidateYubikeyOTP(string token);
        Task<bool> CheckAffiliateCodeStatus(string affiliateCode);
        Task<bool> UpdateUserOTPYB(string email, string otp);
        Task<bool> UpdateUserOTPGA(string email, string token, string secret);
        Task<bool> SetUserOTPGA(string email, string token, string secret);
        Task<bool> SetUserOTPYB(string email, string otp);
        Task<bool> AcknowledgeCurrentBillingPolicy();
        Task<List<AcknowledgedBillingPolicy>> GetAcknowledgedBillingPolicies();
    }
}
