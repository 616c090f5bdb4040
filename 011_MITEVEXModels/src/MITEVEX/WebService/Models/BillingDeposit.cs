namespace MITEVEX.WebService.Models;

public class BillingDeposit
{
}
