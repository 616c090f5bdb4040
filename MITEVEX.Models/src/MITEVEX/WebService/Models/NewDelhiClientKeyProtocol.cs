/*
 * One shared constant holding the relative path used for client keys.
 */
namespace MITEVEX.WebService.Models;

public static class NewDelhiClientKeyProtocol
{
  public const string KeysPath = "/newdelhi/client-keys";
}
