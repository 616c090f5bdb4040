namespace MITEVEX.WebService.Models;

public enum OTPType
{
  /// <summary>
  /// None is zero, the default when no OTP type is set.
  /// </summary>
  None,
  GoogleAuthenticator,
  YubiKey
}
