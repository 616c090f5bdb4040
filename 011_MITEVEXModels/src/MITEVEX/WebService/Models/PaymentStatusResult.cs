namespace MITEVEX.WebService.Models;

public class PaymentStatusResult
{
}
