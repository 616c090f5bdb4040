namespace MITEVEX.WebService.Models;

public class BillingAccount
{
}
