namespace MITEVEX.WebService.Models;

public enum OTPType
{
  /// <summary>
  /// None is zero, the default when no OTP type is set.
  /// </summary>
  None,
  GoogleAuthenticator,
  YubiKey,

  // Names other parts of the program give these values, and values only they use.
  Authenticator = GoogleAuthenticator,
  Yubikey = YubiKey,
  GA = GoogleAuthenticator,
  YB = YubiKey
}
