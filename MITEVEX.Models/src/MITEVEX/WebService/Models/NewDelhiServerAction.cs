/*
 * Three actions that can be requested for a server: start, stop, delete.
 */
namespace MITEVEX.WebService.Models;

public enum NewDelhiServerAction
{
  Start,
  Stop,
  Delete
}
