namespace MITEVEX.WebService.Models;

public class CreditsUsedByExchange
{
}
