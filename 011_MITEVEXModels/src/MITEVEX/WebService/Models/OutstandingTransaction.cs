namespace MITEVEX.WebService.Models;

public class OutstandingTransaction
{
}
