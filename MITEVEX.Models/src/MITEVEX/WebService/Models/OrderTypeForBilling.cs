/*
 * Order kinds for billing; Unknown is zero and so the default value.
 */
namespace MITEVEX.WebService.Models;

public enum OrderTypeForBilling
{
  Unknown,
  Market,
  Limit
}
