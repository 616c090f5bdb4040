/*
 * Instance states; Unknown is zero and so the default for unset values.
 */
namespace MITEVEX.WebService.Models;

public enum NewDelhiInstanceState
{
  Unknown,
  Pending,
  Running,
  Stopping,
  Stopped,
  ShuttingDown,
  Terminated,
  Missing
}
