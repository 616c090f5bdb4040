/*
 * Single constant holding the base address for web service requests.
 */
namespace MITEVEX.WebService.Models;

public static class WebServiceConfiguration
{
  public const string BaseAddress = "https://trading-api.example";
}
