namespace MITEVEX.WebService.Models;

public class UserAffiliates
{
}
