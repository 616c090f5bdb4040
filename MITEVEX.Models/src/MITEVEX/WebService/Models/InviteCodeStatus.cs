/*
 * Result of an invite code check; Invalid is zero and the default.
 */
namespace MITEVEX.WebService.Models;

public enum InviteCodeStatus
{
  Invalid,
  Used,
  Valid
}
