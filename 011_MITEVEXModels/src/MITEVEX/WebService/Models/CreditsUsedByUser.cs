namespace MITEVEX.WebService.Models;

public class CreditsUsedByUser
{
}
