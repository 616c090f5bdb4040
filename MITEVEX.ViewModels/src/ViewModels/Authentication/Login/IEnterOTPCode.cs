/*
 * Exposes a settable one-time password code for login entry.
 */
namespace MITEVEX.ViewModels.ViewModels.Authentication.Login
{
    public interface IEnterOTPCode
    {
        string OTPCode { get; set; }
    }
}
