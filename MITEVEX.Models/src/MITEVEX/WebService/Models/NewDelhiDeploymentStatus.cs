/*
 * Deployment lifecycle stages; Registered is zero, so default values read as Registered.
 */
namespace MITEVEX.WebService.Models;

public enum NewDelhiDeploymentStatus
{
  Registered,
  Queued,
  CreatingInfrastructure,
  ValidatingCertificate,
  ConfiguringDns,
  WaitingForStartup,
  Deployed,
  CleaningUp,
  Failed,
  Deleting
}
