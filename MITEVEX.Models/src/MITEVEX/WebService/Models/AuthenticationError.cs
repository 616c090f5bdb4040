/*
 * Authentication outcomes; None is zero, so an unset field reads as None.
 */
namespace MITEVEX.WebService.Models;

public enum AuthenticationError
{
  None,

  Email,
  OTP,

  Blocked,

  Internal
}
