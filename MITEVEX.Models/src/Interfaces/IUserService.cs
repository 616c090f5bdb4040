using MITEVEX.WebService.Models;
using SemanticVersion = NuGet.Versioning.SemanticVersion;

namespace MITEVEX.Models.Interfaces
{
	/// <summary>
	/// The signed-in user's account on the web service: sign-in, registration, one-time passwords,
	/// this computer's authorisation, terms of service and billing policies.
	/// </summary>
	public interface IUserService
	{
		event EventHandler? AcknowledgedBillingPoliciesChanged;

		Task<LoginResponse> Login(string email, string otp, Device device);

		Task<LoginResponse> LoginAsGuest(Device device);

		Task<int> CreateSession(int computerId);

		Task<UserExists> UserExists(string email);

		Task RegisterUser(int tosVersionId, string email, string name, string surname, string affiliateCode, OTPType otpType, string optKey, Device device);

		Task<bool> CheckAffiliateCodeStatus(string affiliateCode);

		Task SendVerificationEmail(string email, string userName);

		/// <summary>
		/// True when code is the one sent most recently and has not timed out.
		/// </summary>
		Task<bool> ValidateVerificationEmail(int code);

		Task SendGuestLoginFailedEmail(string? deviceId, string issue, int score);

		Task<bool> SetUserOTPGA(string email, string token, string secret);

		Task<bool> UpdateUserOTPGA(string email, string token, string secret);

		Task<bool> SetUserOTPYB(string email, string otp);

		Task<bool> UpdateUserOTPYB(string email, string otp);

		Task<bool> ValidateYubikeyOTP(string token);

		Task<DeviceComponents> GetDeviceComponents();

		Task<Computer> AddComputer(string email, string computerName, Device currentDevice);

		Task<bool> IsPCAuthorised(int computerId);

		Task SendAuthorisationEmailAndSetAuthorisationKey(string email, string computerName, int computerId);

		Task<TermsOfServiceVersion> GetRequiredTermsOfService(int appId, SemanticVersion currentVersion);

		Task<CheckTermsOfServiceResponse?> UserHasAcknowledgedRequiredTermsOfService(int appId);

		Task<bool> AcknowledgeTermsOfService(int tosVersion);

		Task<List<AcknowledgedBillingPolicy>> GetAcknowledgedBillingPolicies();

		Task<bool> AcknowledgeCurrentBillingPolicy();
	}
}
